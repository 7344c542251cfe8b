/*
 * Builds a typed property for one UiControl. The id comes straight from the control, the default
 * text is parsed into the target type, and each limit is narrowed from decimal to it. Parse
 * failures and out-of-range limits never throw: a bad default becomes zero with a warning and a
 * bad limit becomes a bound of the type. The property's constructor then clamps the default to the
 * limits.
 */
using System;
using System.Globalization;
using System.Reflection;
using Configuration.Generator.Shared.XmlModels;
using log4net;
using UI.Core.Factory.DynamicProperties;

namespace UI.Core.Factory
{
    /// <summary>Creates a parameter's property from its control: id, default (UiControl.Default) and limits (UiControl.Min/Max, the type's range when not limited).</summary>
    public static class PropertyObjectCreator
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static ObjectDynamicProperty CreateObjectDynamicProperty(UiControl uiControl)
        {
            // An empty default is stored as null; any other default is kept as raw text without
            // conversion.
            return new ObjectDynamicProperty(uiControl.ParameterId, string.IsNullOrEmpty(uiControl.Default) ? null : uiControl.Default);
        }

        public static StringDynamicProperty CreateStringDynamicProperty(UiControl uiControl)
        {
            // A null default becomes an empty string, so the property starts with text.
            return new StringDynamicProperty(uiControl.ParameterId, uiControl.Default ?? string.Empty);
        }

        public static ByteDynamicProperty CreateByteDynamicProperty(UiControl uiControl)
        {
            // Example: Min 10 and Max 300 for a byte. 10 converts, while 300 overflows and falls
            // back to 255.
            return new ByteDynamicProperty(uiControl.ParameterId, Default<byte>(uiControl), Limit(uiControl.Min, byte.MinValue), Limit(uiControl.Max, byte.MaxValue));
        }

        public static Int16DynamicProperty CreateInt16DynamicProperty(UiControl uiControl)
        {
            return new Int16DynamicProperty(uiControl.ParameterId, Default<short>(uiControl), Limit(uiControl.Min, short.MinValue), Limit(uiControl.Max, short.MaxValue));
        }

        public static UInt16DynamicProperty CreateUInt16DynamicProperty(UiControl uiControl)
        {
            return new UInt16DynamicProperty(uiControl.ParameterId, Default<ushort>(uiControl), Limit(uiControl.Min, ushort.MinValue), Limit(uiControl.Max, ushort.MaxValue));
        }

        public static Int32DynamicProperty CreateInt32DynamicProperty(UiControl uiControl)
        {
            return new Int32DynamicProperty(uiControl.ParameterId, Default<int>(uiControl), Limit(uiControl.Min, int.MinValue), Limit(uiControl.Max, int.MaxValue));
        }

        public static UInt32DynamicProperty CreateUInt32DynamicProperty(UiControl uiControl)
        {
            return new UInt32DynamicProperty(uiControl.ParameterId, Default<uint>(uiControl), Limit(uiControl.Min, uint.MinValue), Limit(uiControl.Max, uint.MaxValue));
        }

        public static Int64DynamicProperty CreateInt64DynamicProperty(UiControl uiControl)
        {
            return new Int64DynamicProperty(uiControl.ParameterId, Default<long>(uiControl), Limit(uiControl.Min, long.MinValue), Limit(uiControl.Max, long.MaxValue));
        }

        public static UInt64DynamicProperty CreateUInt64DynamicProperty(UiControl uiControl)
        {
            return new UInt64DynamicProperty(uiControl.ParameterId, Default<ulong>(uiControl), Limit(uiControl.Min, ulong.MinValue), Limit(uiControl.Max, ulong.MaxValue));
        }

        public static FloatDynamicProperty CreateFloatDynamicProperty(UiControl uiControl)
        {
            return new FloatDynamicProperty(uiControl.ParameterId, Default<float>(uiControl), Limit(uiControl.Min, float.MinValue), Limit(uiControl.Max, float.MaxValue));
        }

        public static DoubleDynamicProperty CreateDoubleDynamicProperty(UiControl uiControl)
        {
            return new DoubleDynamicProperty(uiControl.ParameterId, Default<double>(uiControl), Limit(uiControl.Min, double.MinValue), Limit(uiControl.Max, double.MaxValue));
        }

        private static T Default<T>(UiControl uiControl) where T : struct
        {
            if (string.IsNullOrEmpty(uiControl.Default))
            {
                return default(T);
            }

            try
            {
                // Defaults parse with the invariant culture, so "2.5" reads as 2.5 for a double
                // but fails for an int, which gives 0. A default outside the limits is clamped
                // later by the constructor.
                return (T)Convert.ChangeType(uiControl.Default, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Log.WarnFormat("Parameter {0}: default '{1}' is not a {2} value", uiControl.ParameterId, uiControl.Default, typeof(T).Name);
                return default(T);
            }
        }

        private static T Limit<T>(decimal limit, T typeLimit) where T : struct
        {
            // decimal.MinValue and decimal.MaxValue are treated as no limit, so the type's own
            // bound passed in is used instead.
            if (limit == decimal.MinValue || limit == decimal.MaxValue)
            {
                return typeLimit;
            }

            try
            {
                // For integral types the decimal is rounded to the nearest whole number, with ties
                // to even, so 2.5 becomes 2 and 3.5 becomes 4.
                return (T)Convert.ChangeType(limit, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return typeLimit;
            }
        }
    }
}
