/*
 * Extension overloads of IPort.WaitForArrivalAsync: no limit (-1), an int in milliseconds, or a
 * TimeSpan cut to whole milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWaitForArrivalAsync
    {
        public static Task<bool> WaitForArrivalAsync(this IPort port, CancellationToken cancellationToken = default)
        {
            return port.WaitForArrivalAsync(-1, cancellationToken);
        }

        public static Task<bool> WaitForArrivalAsync(this IPort port, int timeout, CancellationToken cancellationToken = default)
        {
            return port.WaitForArrivalAsync(timeout, cancellationToken);
        }

        public static Task<bool> WaitForArrivalAsync(this IPort port, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Truncates: 999.9 ms becomes 999, and under 1 ms becomes 0, which Port treats as no
            // limit.
            return port.WaitForArrivalAsync((int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
