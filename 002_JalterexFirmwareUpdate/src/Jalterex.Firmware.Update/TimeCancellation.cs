using System;
using System.Threading;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>A cancellation that fires by itself after a given time, or with the token it is linked to.</summary>
    public sealed class TimeCancellation : IDisposable
    {
        private readonly CancellationTokenSource _source;

        private TimeCancellation(int milliseconds, CancellationToken cancellationToken)
        {
            _source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The time counts from construction. 0 cancels at once, -1 never times out, and below
            // -1 throws.
            _source.CancelAfter(milliseconds);
        }

        public static TimeCancellation FromMilliseconds(int milliseconds, CancellationToken cancellationToken = default) => new TimeCancellation(milliseconds, cancellationToken);

        public CancellationToken Token => _source.Token;

        /// <summary>
        /// Disposing the linked source also unregisters it from the outer token.
        /// </summary>
        public void Dispose() => _source.Dispose();
    }
}
