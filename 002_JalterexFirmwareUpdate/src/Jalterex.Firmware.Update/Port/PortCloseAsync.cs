/*
 * Shorthand overloads of IPort.CloseAsync: no time limit (-1), or a TimeSpan cut to whole
 * milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortCloseAsync
    {
        public static Task<bool> CloseAsync(this IPort port, CancellationToken cancellationToken = default)
        {
            return port.CloseAsync(-1, cancellationToken);
        }

        public static Task<bool> CloseAsync(this IPort port, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Truncates toward zero: 1.9 ms becomes 1. Anything under 1 ms becomes 0, which Port
            // treats as no limit.
            return port.CloseAsync((int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
