/*
 * Encodes text as ASCII and writes the whole buffer. Overloads cover no limit, an int in
 * milliseconds, and a TimeSpan.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWriteStringAsync
    {
        public static Task<bool> WriteStringAsync(this IPort port, string text, CancellationToken cancellationToken = default)
        {
            // Characters outside ASCII are replaced by '?', so 'é' is sent as the single byte
            // 0x3F. A null text throws ArgumentNullException before anything is written.
            var buffer = Encoding.ASCII.GetBytes(text);
            return port.WriteAsync(buffer, -1, cancellationToken);
        }

        public static Task<bool> WriteStringAsync(this IPort port, string text, int timeout, CancellationToken cancellationToken = default)
        {
            var buffer = Encoding.ASCII.GetBytes(text);
            return port.WriteAsync(buffer, timeout, cancellationToken);
        }

        public static Task<bool> WriteStringAsync(this IPort port, string text, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var buffer = Encoding.ASCII.GetBytes(text);
            return port.WriteAsync(buffer, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
