/*
 * Synchronous steps for Result and Maybe pipelines: turning a reference or a Maybe into a Result,
 * mapping a success's value, and checking it with a predicate. A failure skips the step and keeps
 * its Error, except where the step yields a Maybe, which becomes None.
 */
using System;
using System.Threading.Tasks;
using log4net;

namespace Jalterex.Functional
{
    public static class ResultExtensions
    {
        public static Result<T> ToResult<T>(this T value) where T : class
        {
            return value != null ? Result.Ok(value) : Result.Fail<T>("Value is null");
        }

        public static Result<T> ToResult<T>(this Maybe<T> maybe, string error, ILog log = null)
        {
            return maybe.HasValue ? Result.Ok(maybe.Value) : Result.Fail<T>(error, log);
        }

        /// <summary>
        /// Wraps the result in an already completed task so that it can start an asynchronous
        /// chain; no log is passed, so nothing is logged.
        /// </summary>
        public static Task<Result<T>> ToTaskResult<T>(this Maybe<T> maybe, string error)
        {
            return Task.FromResult(maybe.ToResult(error));
        }

        public static Result<K> OnSuccess<T, K>(this Result<T> result, Func<T, K> func)
        {
            return result.IsSuccess ? Result.Ok(func(result.Value)) : Result.Fail<K>(result.Error);
        }

        public static Maybe<K> OnSuccess<T, K>(this Result<T> result, Func<T, Maybe<K>> func)
        {
            return result.IsSuccess ? func(result.Value) : Maybe<K>.None;
        }

        public static Result<T> Ensure<T>(this Result<T> result, Func<T, bool> predicate, string error)
        {
            if (result.IsFailure)
            {
                return result;
            }

            return predicate(result.Value) ? result : Result.Fail<T>(error);
        }
    }
}
