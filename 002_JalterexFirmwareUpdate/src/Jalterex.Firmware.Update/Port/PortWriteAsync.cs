/*
 * Convenience overloads that all reduce to IPort.WriteAsync(array, offset, count, timeout, token).
 * They write the whole array from offset 0, unpack an ArraySegment, use -1 for no limit, or
 * convert a TimeSpan to whole milliseconds. The result is the port's true or false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortWriteAsync
    {
        public static Task<bool> WriteAsync(this IPort port, byte[] array, CancellationToken cancellationToken = default)
        {
            // array.Length is evaluated first, so a null array throws NullReferenceException
            // before the port is reached.
            return port.WriteAsync(array, 0, array.Length, -1, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment, CancellationToken cancellationToken = default)
        {
            // A default ArraySegment has a null Array, offset 0 and count 0, and it is passed on
            // as such.
            return port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, -1, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count, CancellationToken cancellationToken = default)
        {
            return port.WriteAsync(array, offset, count, -1, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int timeout, CancellationToken cancellationToken = default)
        {
            // PortWriteStringAsync uses this overload to write the whole encoded string, with -1
            // or the caller's timeout.
            return port.WriteAsync(array, 0, array.Length, timeout, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment, int timeout = -1, CancellationToken cancellationToken = default)
        {
            return port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, timeout, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count, int timeout, CancellationToken cancellationToken = default)
        {
            return port.WriteAsync(array, offset, count, timeout, cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, byte[] array, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Example: TimeSpan.FromSeconds(2.5) is 25,000,000 ticks, and dividing by 10,000 ticks
            // per millisecond gives 2500.
            return port.WriteAsync(array, 0, array.Length, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return port.WriteAsync(arraySegment.Array, arraySegment.Offset, arraySegment.Count, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }

        public static Task<bool> WriteAsync(this IPort port, byte[] array, int offset, int count, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return port.WriteAsync(array, offset, count, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
