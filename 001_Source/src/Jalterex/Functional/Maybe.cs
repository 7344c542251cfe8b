/*
 * Holds an optional value. The implicit conversion from T wraps any value, but a null becomes
 * empty, just like None, which is default(Maybe<T>) with HasValue false. Reading Value when empty
 * throws.
 */
using System;

namespace Jalterex.Functional
{
    public struct Maybe<T>
    {
        private readonly T _value;

        private Maybe(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        public bool HasValue { get; }

        public bool HasNoValue => !HasValue;

        public T Value
        {
            get
            {
                if (HasNoValue)
                {
                    throw new InvalidOperationException("Maybe has no value.");
                }

                return _value;
            }
        }

        public static Maybe<T> None => default(Maybe<T>);

        public static implicit operator Maybe<T>(T value)
        {
            return new Maybe<T>(value);
        }
    }
}
