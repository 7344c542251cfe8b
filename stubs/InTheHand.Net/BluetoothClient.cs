// Stands in for the 32feet.NET library (InTheHand.Net), which is not served: only the members the project calls.
using System;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    /// <summary>An RFCOMM client: here a TCP connection to the loopback endpoint the address maps to (see LoopbackMap).</summary>
    public sealed class BluetoothClient : IDisposable
    {
        public Socket Client { get; private set; }

        public bool Connected => Client?.Connected == true;

        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (remoteEP == null)
                throw new ArgumentNullException(nameof(remoteEP));

            var endpoint = LoopbackMap.Find(remoteEP.Address) ?? throw new SocketException((int)SocketError.HostNotFound);
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                socket.Connect(endpoint);
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            Client?.Dispose();
            Client = socket;
        }

        public void Close() => Dispose();

        public void Dispose()
        {
            Client?.Dispose();
            Client = null;
        }
    }

    public sealed class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName => DeviceAddress.ToString();
    }
}
