/*
 * Shorthand overloads of IPort.OpenAsync: no time limit (-1), or a TimeSpan cut to whole
 * milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortOpenAsync
    {
        public static Task<bool> OpenAsync(this IPort port, CancellationToken cancellationToken = default)
        {
            return port.OpenAsync(-1, cancellationToken);
        }

        public static Task<bool> OpenAsync(this IPort port, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Truncates: 2.7 ms becomes 2, and under 1 ms becomes 0, which Port treats as no
            // limit.
            return port.OpenAsync((int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
