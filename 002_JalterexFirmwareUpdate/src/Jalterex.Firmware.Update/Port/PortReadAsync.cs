/*
 * Convenience overloads that all reduce to IPort.ReadAsync(array, offset, count, timeout, token).
 * They fill in offset 0 and the whole array, unpack an ArraySegment, use -1 for no limit, or
 * convert a TimeSpan to whole milliseconds. The result is whatever the port reports; for Port,
 * that is the bytes read or -1 on failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public static class PortReadAsync
    {
        public static Task<int> ReadAsync(this IPort port, byte[] array, CancellationToken cancellationToken = default)
        {
            // array.Length is read before the call, so a null array throws NullReferenceException
            // here rather than reaching the port.
            return port.ReadAsync(array, 0, array.Length, -1, cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count, CancellationToken cancellationToken = default)
        {
            return port.ReadAsync(array, offset, count, -1, cancellationToken);
        }

        /// <summary>
        /// Offset and Count come from the segment. For example, a segment at offset 16 with count
        /// 64 asks for up to 64 bytes starting at array[16].
        /// </summary>
        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment, CancellationToken cancellationToken = default)
        {
            var array = arraySegment.Array;
            var offset = arraySegment.Offset;
            var count = arraySegment.Count;

            return port.ReadAsync(array, offset, count, -1, cancellationToken);
        }

        /// <summary>
        /// A call passing only an array and a token binds to the token-only overload above. This
        /// one is chosen when an int timeout is given.
        /// </summary>
        public static Task<int> ReadAsync(this IPort port, byte[] array, int timeout = -1, CancellationToken cancellationToken = default)
        {
            return port.ReadAsync(array, 0, array.Length, timeout, cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count, int timeout = -1, CancellationToken cancellationToken = default)
        {
            return port.ReadAsync(array, offset, count, timeout, cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment, int timeout = -1, CancellationToken cancellationToken = default)
        {
            var array = arraySegment.Array;
            var offset = arraySegment.Offset;
            var count = arraySegment.Count;

            return port.ReadAsync(array, offset, count, timeout, cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, byte[] array, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Example: a 2.5 ms span is 25,000 ticks, and 25,000 / 10,000 gives 2. Spans under 1
            // ms give 0, which Port treats as no limit. Spans beyond int.MaxValue milliseconds
            // wrap in the unchecked int cast.
            return port.ReadAsync(array, 0, array.Length, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, byte[] array, int offset, int count, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return port.ReadAsync(array, offset, count, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }

        public static Task<int> ReadAsync(this IPort port, ArraySegment<byte> arraySegment, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var array = arraySegment.Array;
            var offset = arraySegment.Offset;
            var count = arraySegment.Count;

            return port.ReadAsync(array, offset, count, (int)(timeout.Ticks / TimeSpan.TicksPerMillisecond), cancellationToken);
        }
    }
}
