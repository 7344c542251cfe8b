/*
 * Reads one chunk of up to 1024 bytes and decodes it as ASCII. Overloads cover no limit, an int in
 * milliseconds, and a TimeSpan.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadStringAsync
    {
        public static Task<string> ReadStringAsync(this IPort port, CancellationToken cancellationToken = default)
        {
            return ReadStringAsync(port, -1, cancellationToken);
        }

        public static async Task<string> ReadStringAsync(this IPort port, int timeout, CancellationToken cancellationToken = default)
        {
            var buffer = new byte[1024];
            var count = await port.ReadAsync(buffer, timeout, cancellationToken).ConfigureAwait(false);
            // A failed read (-1) and a read of zero bytes both give an empty string, so callers
            // cannot tell them apart. Bytes above 127 decode as '?'.
            return count > 0 ? Encoding.ASCII.GetString(buffer, 0, count) : string.Empty;
        }

        public static Task<string> ReadStringAsync(this IPort port, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return ReadStringAsync(port, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
