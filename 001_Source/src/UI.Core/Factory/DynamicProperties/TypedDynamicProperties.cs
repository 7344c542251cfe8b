/*
 * Gives the generic property a closed class for each value type a parameter may have. The numeric
 * classes only pass their limits to NumericDynamicProperty, which clamps every value to them. The
 * object and string classes have no limits. The string class replaces conversion so that any input
 * becomes its invariant-culture text.
 */
using System;
using System.Globalization;

namespace UI.Core.Factory.DynamicProperties
{
    /// <summary>
    /// Any non-null input is already an object, so it is stored as given, with no conversion or
    /// limits.
    /// </summary>
    public sealed class ObjectDynamicProperty : DynamicProperty<object>
    {
        public ObjectDynamicProperty(int id, object defaultValue) : base(id, defaultValue)
        {
        }
    }

    public sealed class StringDynamicProperty : DynamicProperty<string>
    {
        public StringDynamicProperty(int id, string defaultValue) : base(id, defaultValue)
        {
        }

        /// <summary>
        /// Never fails: Convert.ToString gives "1.5" for the double 1.5 under any culture and an
        /// empty string for null, so UpdateValue always reaches the Value setter.
        /// </summary>
        protected override bool TryConvert(object value, out string result)
        {
            result = Convert.ToString(value, CultureInfo.InvariantCulture);
            return true;
        }
    }

    public sealed class ByteDynamicProperty : NumericDynamicProperty<byte>
    {
        public ByteDynamicProperty(int id, byte defaultValue, byte minValue, byte maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class Int16DynamicProperty : NumericDynamicProperty<short>
    {
        public Int16DynamicProperty(int id, short defaultValue, short minValue, short maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class UInt16DynamicProperty : NumericDynamicProperty<ushort>
    {
        public UInt16DynamicProperty(int id, ushort defaultValue, ushort minValue, ushort maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class Int32DynamicProperty : NumericDynamicProperty<int>
    {
        public Int32DynamicProperty(int id, int defaultValue, int minValue, int maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class UInt32DynamicProperty : NumericDynamicProperty<uint>
    {
        public UInt32DynamicProperty(int id, uint defaultValue, uint minValue, uint maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class Int64DynamicProperty : NumericDynamicProperty<long>
    {
        public Int64DynamicProperty(int id, long defaultValue, long minValue, long maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class UInt64DynamicProperty : NumericDynamicProperty<ulong>
    {
        public UInt64DynamicProperty(int id, ulong defaultValue, ulong minValue, ulong maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    /// <summary>
    /// Limits compare through IComparable, where NaN sorts below every number, so a NaN value is
    /// clamped to MinValue.
    /// </summary>
    public sealed class FloatDynamicProperty : NumericDynamicProperty<float>
    {
        public FloatDynamicProperty(int id, float defaultValue, float minValue, float maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class DoubleDynamicProperty : NumericDynamicProperty<double>
    {
        public DoubleDynamicProperty(int id, double defaultValue, double minValue, double maxValue) : base(id, defaultValue, minValue, maxValue)
        {
        }
    }
}
