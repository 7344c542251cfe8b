/*
 * Helpers that run a command against a port. One sends a text command and reads until a regex
 * matches; the other hands the port to an IOperation that does its own exchange.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortExecuteAsync
    {
        public static async Task<Match> ExecuteAsync(this IPort port, string command, Regex regex, CancellationToken cancellationToken)
        {
            // Retry to send until cancelllation is requested.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Write attempts repeat with no delay until one succeeds or the token is
                // cancelled. If cancellation comes first, the read below still runs, but
                // ReadRegexAsync's loop exits at once and returns null.
                if (await port.WriteStringAsync(command, cancellationToken).ConfigureAwait(false))
                    break;
            }

            // Continue reading with out any timeout.
            return await port.ReadRegexAsync(regex, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<TResult> ExecuteAsync<TResult>(this IPort port, IOperation<TResult> operation, int timeout = -1, CancellationToken cancellationToken = default)
        {
            // Only forwards the port, timeout and token to operation.TryExecute.
            return await operation.TryExecute(port, timeout, cancellationToken).ConfigureAwait(false);
        }
    }
}
