/*
 * Abstracts a device connection that IOperation<TResult>.TryExecute receives together with a
 * timeout and cancellation token. It can open and close, write and read byte ranges, and wait for
 * the device to leave or return. Each asynchronous call takes a timeout and an optional token;
 * ReadAsync returns an int count, the rest a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    public interface IPort : IDisposable
    {
        PortType Type { get; }
        string Name { get; }
        DeviceType DeviceType { get; }

        /// <summary>
        /// The interface exposes DeviceType only as a getter, so callers must change it through
        /// this method.
        /// </summary>
        void SetDeviceType(DeviceType deviceType);

        Task<bool> OpenAsync(int timeout, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> CloseAsync(int timeout, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> WriteAsync(byte[] array, int offset, int count, int timeout, CancellationToken cancellationToken = default(CancellationToken));

        Task<int> ReadAsync(byte[] array, int offset, int count, int timeout, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> WaitForRemovalAsync(int timeout, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> WaitForArrivalAsync(int timeout, CancellationToken cancellationToken = default(CancellationToken));
    }
}
