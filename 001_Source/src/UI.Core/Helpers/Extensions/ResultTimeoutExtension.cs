using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Functional;
using log4net;

namespace UI.Core.Helpers.Extensions
{
    public static class ResultTimeoutExtension
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static async Task<Maybe<T>> ExecuteWithTimeout<T>(Func<CancellationToken, Task<Maybe<T>>> func, int timeout, string timeoutMessage, CancellationToken cancellationToken)
        {
            using (var cancellation = CreateCancellation(timeout, cancellationToken))
            {
                var result = await func(cancellation.Token).ConfigureAwait(false);
                if (result.HasNoValue && cancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    Log.Warn(timeoutMessage);
                }

                return result;
            }
        }

        public static async Task<Result<T>> ExecuteWithTimeout<T>(Func<CancellationToken, Task<Result<T>>> func, int timeout, string timeoutMessage, CancellationToken cancellationToken)
        {
            using (var cancellation = CreateCancellation(timeout, cancellationToken))
            {
                try
                {
                    return await func(cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Result.Fail<T>(timeoutMessage, Log);
                }
            }
        }

        private static CancellationTokenSource CreateCancellation(int timeout, CancellationToken cancellationToken)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout > 0)
            {
                cancellation.CancelAfter(timeout);
            }

            return cancellation;
        }
    }
}
