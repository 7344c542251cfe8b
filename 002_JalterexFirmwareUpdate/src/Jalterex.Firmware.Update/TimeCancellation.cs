using System;
using System.Threading;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>A cancellation that fires by itself after a given time.</summary>
    public sealed class TimeCancellation : IDisposable
    {
        private readonly CancellationTokenSource _source = new CancellationTokenSource();

        private TimeCancellation(int milliseconds)
        {
            _source.CancelAfter(milliseconds);
        }

        public static TimeCancellation FromMilliseconds(int milliseconds) => new TimeCancellation(milliseconds);

        public CancellationToken Token => _source.Token;

        public void Dispose() => _source.Dispose();
    }
}
