/*
 * Lets Result and Maybe pipelines run over tasks: each method awaits the incoming task with
 * ConfigureAwait(false) and then, in most cases, branches on IsSuccess. The continuation runs only
 * after a success, and a failure's Error is carried into the returned result. Continuations may
 * return a plain Result, a Result<K>, a Maybe<K> or another task, which is awaited in turn. Calls
 * therefore chain left to right, like their synchronous counterparts in ResultExtensions.
 */
using System;
using System.Threading.Tasks;
using log4net;

namespace Jalterex.Functional
{
    public static class AsyncResultExtensions
    {
        /// <summary>
        /// An empty Maybe becomes a failure with the given error, which is also logged as an error
        /// when log is not null.
        /// </summary>
        public static async Task<Result<T>> ToResult<T>(this Task<Maybe<T>> task, string error, ILog log = null)
        {
            var maybe = await task.ConfigureAwait(false);
            return maybe.ToResult(error, log);
        }

        public static async Task<Result> OnSuccess(this Task<Result> task, Func<Task<Result>> func)
        {
            var result = await task.ConfigureAwait(false);
            return result.IsSuccess ? await func().ConfigureAwait(false) : result;
        }

        public static async Task<Result<K>> OnSuccess<K>(this Task<Result> task, Func<Task<Result<K>>> func)
        {
            var result = await task.ConfigureAwait(false);
            // A failure is rebuilt as Result<K> with the same Error, because only Result<T>
            // converts implicitly to Result and not the other way round.
            return result.IsSuccess ? await func().ConfigureAwait(false) : Result.Fail<K>(result.Error);
        }

        public static async Task<Result> OnSuccess(this Task<Result> task, Action action)
        {
            var result = await task.ConfigureAwait(false);
            if (result.IsSuccess)
            {
                action();
            }

            return result;
        }

        /// <summary>
        /// Runs the action on success and failure alike, then returns the result unchanged.
        /// </summary>
        public static async Task<Result> OnBoth(this Task<Result> task, Action<Result> action)
        {
            var result = await task.ConfigureAwait(false);
            action(result);
            return result;
        }

        public static async Task<Result<K>> OnSuccess<T, K>(this Task<Result<T>> task, Func<T, Task<Result<K>>> func)
        {
            var result = await task.ConfigureAwait(false);
            return result.IsSuccess ? await func(result.Value).ConfigureAwait(false) : Result.Fail<K>(result.Error);
        }

        public static async Task<Result> OnSuccess<T>(this Task<Result<T>> task, Func<T, Task<Result>> func)
        {
            var result = await task.ConfigureAwait(false);
            return result.IsSuccess ? await func(result.Value).ConfigureAwait(false) : Result.Fail(result.Error);
        }

        public static async Task<Result> OnSuccess<T>(this Task<Result<T>> task, Func<T, Result> func)
        {
            var result = await task.ConfigureAwait(false);
            return result.IsSuccess ? func(result.Value) : Result.Fail(result.Error);
        }

        public static async Task<Result<K>> OnSuccess<T, K>(this Task<Result<T>> task, Func<T, Result<K>> func)
        {
            var result = await task.ConfigureAwait(false);
            return result.IsSuccess ? func(result.Value) : Result.Fail<K>(result.Error);
        }

        public static async Task<Maybe<K>> OnSuccess<T, K>(this Task<Result<T>> task, Func<T, Maybe<K>> func)
        {
            var result = await task.ConfigureAwait(false);
            // A failure becomes Maybe<K>.None here, so its Error is dropped and the caller cannot
            // tell it apart from an empty value.
            return result.IsSuccess ? func(result.Value) : Maybe<K>.None;
        }

        /// <summary>
        /// The action only sees the value of a success, and the result is returned unchanged either
        /// way.
        /// </summary>
        public static async Task<Result<T>> OnSuccess<T>(this Task<Result<T>> task, Action<T> action)
        {
            var result = await task.ConfigureAwait(false);
            if (result.IsSuccess)
            {
                action(result.Value);
            }

            return result;
        }

        /// <summary>
        /// The action runs only when the awaited result is a failure, and the same result is
        /// returned.
        /// </summary>
        public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> task, Action action)
        {
            var result = await task.ConfigureAwait(false);
            if (result.IsFailure)
            {
                action();
            }

            return result;
        }

        /// <summary>
        /// Defers to the synchronous Ensure, so a failure passes through untouched and a success
        /// whose value fails the predicate becomes a failure with error.
        /// </summary>
        public static async Task<Result<T>> Ensure<T>(this Task<Result<T>> task, Func<T, bool> predicate, string error)
        {
            var result = await task.ConfigureAwait(false);
            return result.Ensure(predicate, error);
        }
    }
}
