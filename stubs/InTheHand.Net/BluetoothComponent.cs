// Stands in for the 32feet.NET library (InTheHand.Net), which is not served: only the members the project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public sealed class DiscoverDevicesEventArgs : AsyncCompletedEventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices, bool cancelled, object userState)
            : base(null, cancelled, userState)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; }
    }

    /// <summary>
    /// Device discovery: one asynchronous round that finds every mapped address (LoopbackMap) whose
    /// endpoint accepts a TCP connection now; reported through one progress and one complete event.
    /// </summary>
    public sealed class BluetoothComponent : IDisposable
    {
        private const int ProbeTimeout = 1000;
        private const int MinimumRound = 200;
        private volatile bool _disposed;

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            // The authenticated, remembered, unknown and discoverableOnly flags are ignored in
            // this stub, unlike 32feet.NET, where they choose which kinds of devices are reported.
            Task.Run(() => Discover(maxDevices, state));
        }

        private async Task Discover(int maxDevices, object state)
        {
            var round = Task.Delay(MinimumRound);
            var found = new List<BluetoothDeviceInfo>();
            foreach (var pair in LoopbackMap.All())
            {
                if (found.Count >= maxDevices)
                    break;
                if (await Accepts(pair.Value).ConfigureAwait(false))
                    found.Add(new BluetoothDeviceInfo(pair.Key));
            }

            await round.ConfigureAwait(false);
            var devices = found.ToArray();
            if (!_disposed && devices.Length > 0)
                DiscoverDevicesProgress?.Invoke(this, new DiscoverDevicesEventArgs(devices, false, state));
            if (!_disposed)
                DiscoverDevicesComplete?.Invoke(this, new DiscoverDevicesEventArgs(devices, false, state));
        }

        private static async Task<bool> Accepts(System.Net.IPEndPoint endpoint)
        {
            using (var client = new TcpClient(endpoint.AddressFamily))
            {
                try
                {
                    var connect = client.ConnectAsync(endpoint.Address, endpoint.Port);
                    return await Task.WhenAny(connect, Task.Delay(ProbeTimeout)).ConfigureAwait(false) == connect && client.Connected;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
