/*
 * Reads from a port until the text received so far matches a regular expression, and returns the
 * Match or null. Each read fills a 1024-byte buffer, whose bytes are decoded as ASCII and appended
 * to the text. The whole accumulated text is then matched again, so a pattern split across several
 * reads is still found. The timeout overloads wrap this loop in a token that fires after the given
 * milliseconds.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadRegexAsync
    {
        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex, CancellationToken cancellationToken = default)
        {
            return ReadRegexAsyncImpl(port, regex, cancellationToken);
        }

        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex, int timeout, CancellationToken cancellationToken = default)
        {
            return ReadRegexAsyncImpl(port, regex, timeout, cancellationToken);
        }

        public static Task<Match> ReadRegexAsync(this IPort port, Regex regex, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return ReadRegexAsyncImpl(port, regex, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }

        /// <summary>
        /// Returns null on a read error, on cancellation, or when the token is found cancelled
        /// between reads. Until one of those happens or a match is found, the text keeps growing.
        /// </summary>
        private static async Task<Match> ReadRegexAsyncImpl(IPort port, Regex regex, CancellationToken cancellationToken)
        {
            var buffer = new byte[1024];
            var text = string.Empty;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // For a Port, cancellation inside a read comes back as -1 rather than as an
                    // exception, so it ends in the count < 0 branch.
                    var count = await port.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (count < 0) // Read error
                        return null;
                    // A zero-byte read adds nothing, but the match still runs again on the same
                    // text.
                    if (count > 0)
                        text += Encoding.ASCII.GetString(buffer, 0, count);

                    // Example: reads of "OK 1" then "23" against OK (\d+)$ give the text "OK 123"
                    // and match on the second pass.
                    var match = regex.Match(text);
                    if (match.Success)
                        return match;
                }

                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        private static Task<Match> ReadRegexAsyncImpl(IPort port, Regex regex, int timeout, CancellationToken cancellationToken)
        {
            // Only -1 means no limit. Other negative values make CancelAfter throw
            // ArgumentOutOfRangeException.
            if (timeout == -1)
                return ReadRegexAsyncImpl(port, regex, cancellationToken);

            return ReadWithTimeout();
            // The using blocks sit inside an async local function, so the sources are disposed
            // only after the awaited read loop completes.
            async Task<Match> ReadWithTimeout()
            {
                // The caller's token is linked only when it can be cancelled; otherwise the
                // timeout source alone drives cancellation.
                if (cancellationToken.CanBeCanceled)
                {
                    using (var timeoutCancellationTokenSource = new CancellationTokenSource())
                    using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken))
                    {
                        timeoutCancellationTokenSource.CancelAfter(timeout);
                        return await ReadRegexAsyncImpl(port, regex, cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
                else
                {
                    using (var timeoutCancellationTokenSource = new CancellationTokenSource())
                    {
                        timeoutCancellationTokenSource.CancelAfter(timeout);
                        return await ReadRegexAsyncImpl(port, regex, timeoutCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
