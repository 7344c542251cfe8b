// Stands in for the Jalterex tracker (the device itself): it listens where its Bluetooth link is mapped to.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeviceStub
{
    /// <summary>Listens on a loopback TCP port and serves one connection at a time from <see cref="State"/>.</summary>
    public sealed class DeviceServer : IDisposable
    {
        private TcpListener _listener;
        private Task _loop = Task.CompletedTask;
        private volatile DeviceConnection _connection;

        public DeviceServer(DeviceState state = null)
        {
            State = state ?? DeviceState.Plain();
            Handlers = State.Handlers();
        }

        public DeviceState State { get; }

        /// <summary>The handlers asked in order (from State's [DeviceHandler] methods); more may be inserted.</summary>
        public IList<DeviceHandler> Handlers { get; }

        public int Port { get; private set; }

        /// <summary>The connection being served, or null.</summary>
        public DeviceConnection Connection => _connection;

        /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 picks a free port, see <see cref="Port"/>).</summary>
        public void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _loop = AcceptLoop(listener);
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptSocketAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return; // stopped
                }

                socket.NoDelay = true;
                var connection = new DeviceConnection(socket, Handlers);
                _connection = connection;
                if (!ReferenceEquals(_listener, listener))
                    connection.Close(); // stopped meanwhile
                await connection.RunAsync().ConfigureAwait(false);
                _connection = null;
            }
        }

        /// <summary>Stops listening and drops the current connection (the device is gone).</summary>
        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            _connection?.Close();
            _loop.Wait(5000);
        }

        public void Dispose() => Stop();
    }
}
