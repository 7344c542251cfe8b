/*
 * Holds a parameter's typed value beside the last committed value and its default. Every write
 * goes through the protected Value setter, which bounds the value, ignores an equal value and runs
 * the dependency actions only on a real change. UpdateValue and ResetToDefault(object) convert
 * untyped input first. NumericDynamicProperty adds a [MinValue, MaxValue] clamp and applies it
 * again whenever a limit moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using log4net;

namespace UI.Core.Factory.DynamicProperties
{
    public abstract class DynamicProperty<T> : DynamicPropertyBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private T _value;

        private T _committedValue;

        private T _defaultValue;

        protected DynamicProperty(int id, T defaultValue) : base(id)
        {
            _defaultValue = defaultValue;
            _value = defaultValue;
            _committedValue = defaultValue;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            protected set
            {
                var newValue = Bound(value);
                // An equal value, including one clamped to the current value, returns early so
                // that dependencies do not run for a write that changes nothing.
                if (EqualityComparer<T>.Default.Equals(_value, newValue))
                {
                    return;
                }

                _value = newValue;
                OnValueChanged(newValue);
            }
        }

        /// <summary>
        /// Example: committed 5, edited to 7, then back to 5 gives false again, because this
        /// compares values instead of tracking edits.
        /// </summary>
        public override bool WasModified => !EqualityComparer<T>.Default.Equals(_value, _committedValue);

        public override object GetValue()
        {
            return _value;
        }

        public override void UpdateValue(object value)
        {
            // Input that cannot be converted leaves the value as it was; the failure is only
            // logged.
            if (TryConvert(value, out var converted))
            {
                Value = converted;
            }
        }

        public override void Commit()
        {
            _committedValue = _value;
        }

        public override void ResetToDefault()
        {
            Value = _defaultValue;
        }

        public override void ResetToDefault(object defaultValue)
        {
            if (TryConvert(defaultValue, out var converted))
            {
                _defaultValue = converted;
            }

            ResetToDefault();
        }

        protected virtual T Bound(T value)
        {
            return value;
        }

        protected virtual bool TryConvert(object value, out T result)
        {
            try
            {
                // Strings are parsed with the invariant culture, so "1.5" works for a double under
                // any UI culture. A null for a numeric type throws InvalidCastException and ends
                // in the catch.
                result = value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                Log.WarnFormat("Parameter {0}: '{1}' is not a {2} value", Id, value, typeof(T).Name);
                result = default(T);
                return false;
            }
        }
    }

    /// <summary>A numeric parameter whose value stays within [MinValue, MaxValue].</summary>
    public abstract class NumericDynamicProperty<T> : DynamicProperty<T> where T : struct, IComparable<T>
    {
        private T _minValue;

        private T _maxValue;

        protected NumericDynamicProperty(int id, T defaultValue, T minValue, T maxValue) : base(id, defaultValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
            // The base constructor stored the default without clamping. Assigning it again clamps
            // it to the limits, and Commit makes that value the committed one so WasModified
            // starts false.
            Value = defaultValue;
            Commit();
        }

        public T MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                _minValue = value;
                // Assigning Value to itself runs Bound again with the new limit. For example, a
                // value of 50 becomes 60 when MinValue is raised to 60, and the dependencies fire.
                Value = Value;
            }
        }

        public T MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                _maxValue = value;
                Value = Value;
            }
        }

        protected override T Bound(T value)
        {
            if (value.CompareTo(_minValue) < 0)
            {
                return _minValue;
            }

            return value.CompareTo(_maxValue) > 0 ? _maxValue : value;
        }
    }
}
