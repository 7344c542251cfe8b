/*
 * Result reports success or failure with an error message, and Result<T> also carries a value that
 * can be read only after a success. Both are structs, so their default values are failures with a
 * null Error. The Fail overloads taking an ILog also log the error when the log is not null.
 */
using System;
using log4net;

namespace Jalterex.Functional
{
    public struct Result
    {
        private Result(bool isSuccess, string error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public bool IsSuccess { get; }

        public bool IsFailure => !IsSuccess;

        public string Error { get; }

        public static Result Ok() => new Result(true, null);

        public static Result<T> Ok<T>(T value) => new Result<T>(true, value, null);

        public static Result Fail(string error) => new Result(false, error);

        public static Result Fail(string error, ILog log)
        {
            log?.Error(error);
            return Fail(error);
        }

        public static Result<T> Fail<T>(string error) => new Result<T>(false, default(T), error);

        public static Result<T> Fail<T>(string error, ILog log)
        {
            log?.Error(error);
            return Fail<T>(error);
        }
    }

    /// <summary>default(Result&lt;T&gt;) is a failure.</summary>
    public struct Result<T>
    {
        private readonly T _value;

        /// <summary>
        /// Internal, so outside this assembly a Result&lt;T&gt; comes only from Result.Ok&lt;T&gt;,
        /// Result.Fail&lt;T&gt; or default.
        /// </summary>
        internal Result(bool isSuccess, T value, string error)
        {
            IsSuccess = isSuccess;
            _value = value;
            Error = error;
        }

        public bool IsSuccess { get; }

        public bool IsFailure => !IsSuccess;

        public string Error { get; }

        public T Value
        {
            get
            {
                if (IsFailure)
                {
                    throw new InvalidOperationException("There is no value for a failure: " + Error);
                }

                return _value;
            }
        }

        /// <summary>
        /// Drops the value so a Result&lt;T&gt; can stand where a plain Result is expected; a
        /// failure keeps its Error.
        /// </summary>
        public static implicit operator Result(Result<T> result)
        {
            return result.IsSuccess ? Result.Ok() : Result.Fail(result.Error);
        }
    }
}
