/*
 * Extension overloads of IPort.WaitForRemovalAsync: no limit (-1), an int in milliseconds, or a
 * TimeSpan cut to whole milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWaitForRemovalAsync
    {
        public static Task<bool> WaitForRemovalAsync(this IPort port, CancellationToken cancellationToken = default)
        {
            return port.WaitForRemovalAsync(-1, cancellationToken);
        }

        public static Task<bool> WaitForRemovalAsync(this IPort port, int timeout, CancellationToken cancellationToken = default)
        {
            return port.WaitForRemovalAsync(timeout, cancellationToken);
        }

        public static Task<bool> WaitForRemovalAsync(this IPort port, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Truncates: 999.9 ms becomes 999, and under 1 ms becomes 0, which Port treats as no
            // limit.
            return port.WaitForRemovalAsync((int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
