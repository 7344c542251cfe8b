/*
 * Runs ConnectionManager, created for Bluetooth, against a StubDevice. The tests cover connecting,
 * holding the link lock, reading device info, reading and storing configuration, and
 * disconnecting. The failure cases use a serial port name that is not present and a loopback TCP
 * listener that answers the connect with a refusal. Each call gets its own 20-second token from
 * Token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UI.Core.Communication.ConnectionManagers;
using UI.Core.Communication.DeviceExceptionalFeatures;
using Xunit;

namespace Jalterex.Tests
{
    /// <summary>Connect, device info, read and store configuration through ConnectionManager over Bluetooth to stubs/Device.</summary>
    public class ConnectionTests
    {
        /// <summary>
        /// A new source is created on each access, so every call gets a full 20 seconds instead of
        /// sharing one deadline.
        /// </summary>
        private static CancellationToken Token => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        [Fact]
        public async Task ConnectLockAndDisconnect()
        {
            using (var device = new StubDevice())
            {
                var manager = ConnectionManager.CreateBlueTooth();
                var connected = await manager.Connect(device.Address, Token);
                Assert.True(connected.IsSuccess, connected.Error);
                Assert.True(manager.Link.LinkCreated);

                Task info;
                using (var guard = await manager.LockAsync(Token))
                {
                    Assert.Same(manager.Link, guard.Link);
                    // While the guard is held, GetDeviceInfo waits behind it. After 200 ms it has
                    // still not completed, and it finishes only once the guard is disposed.
                    info = manager.GetDeviceInfo(Token);
                    await Task.Delay(200);
                    Assert.False(info.IsCompleted);
                }
                await info;

                Assert.True((await manager.Disconnect(device.Address, Token)).IsSuccess);
                Assert.False(manager.Link.LinkCreated);
            }
        }

        [Fact]
        public async Task ConnectFailsForAMissingSerialPortAndAWrongAnswer()
        {
            // COM97 is expected not to exist, and the error names the port.
            var serial = await ConnectionManager.CreateSerial().Connect("COM97", Token);
            Assert.True(serial.IsFailure);
            Assert.Contains("COM97", serial.Error);

            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "00:12:A1:B2:FF:01";
            // The variable name is the address without colons, and its value sends that Bluetooth
            // address to the loopback listener.
            Environment.SetEnvironmentVariable("JALTEREX_BT_0012A1B2FF01", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            var answer = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    // The listener reads up to 64 bytes of what the manager sends first, then
                    // replies with a line that the connect treats as a refusal.
                    await stream.ReadAsync(new byte[64], 0, 64);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("<CFG_REFUSED>\r"));
                }
            });

            var wrong = await ConnectionManager.CreateBlueTooth().Connect(address, Token);
            // Awaiting the listener task confirms that the manager reached it before the failure
            // is checked.
            await answer;
            listener.Stop();
            Assert.True(wrong.IsFailure);
        }

        [Fact]
        public async Task DeviceInfoWhenConnectedAndFromAPort()
        {
            using (var device = new StubDevice())
            {
                // Device info can be read straight from an address without a prior Connect.
                var fromPort = await ConnectionManager.CreateBlueTooth().GetDeviceInfoFromPort(device.Address, Token);
                Assert.True(fromPort.IsSuccess, fromPort.Error);
                Assert.Equal(device.Server.State.Imei, fromPort.Value.Imei);

                var manager = ConnectionManager.CreateBlueTooth();
                await manager.Connect(device.Address, Token);
                // Changing the IMEI after connecting shows that GetDeviceInfo asks the device
                // again rather than reusing what it saw at connect time.
                device.Server.State.Imei = "356307042441099";
                var info = await manager.GetDeviceInfo(Token);
                Assert.True(info.IsSuccess, info.Error);
                Assert.Equal("356307042441099", info.Value.Imei);
                Assert.Equal(device.Server.State.Configuration.ProtocolVersion, info.Value.ProtocolVersion);
                manager.Link.Close();
            }
        }

        [Fact]
        public async Task ReadStoreAndReadBackTheConfiguration()
        {
            using (var device = new StubDevice())
            {
                var manager = ConnectionManager.CreateBlueTooth();
                await manager.Connect(device.Address, Token);

                var read = await manager.ReadConfiguration(Token);
                Assert.True(read.IsSuccess, read.Error);
                // Keys and values arrive untyped, so they are converted to int and string before
                // the comparison with the stub's parameters.
                var values = read.Value.ToDictionary(x => Convert.ToInt32(x.Key), x => x.Value?.ToString());
                Assert.Equal(device.Server.State.Configuration.Parameters, values);

                var changes = new Dictionary<int, object> { { 2001, "fleet.apn" }, { 1000, 30 } };
                // 30 is passed as an int, and both the read-back and the stub's stored map hold it
                // as "30".
                var stored = await manager.StoreConfiguration(changes, new DeviceFeatures(), Token);
                Assert.True(stored.IsSuccess, stored.Error);

                // The read after a reconnect checks that the stored values are served in a new
                // session.
                await manager.Disconnect(device.Address, Token);
                await manager.Connect(device.Address, Token);
                read = await manager.ReadConfiguration(Token);
                values = read.Value.ToDictionary(x => Convert.ToInt32(x.Key), x => x.Value?.ToString());
                Assert.Equal("fleet.apn", values[2001]);
                Assert.Equal("30", values[1000]);
                Assert.Equal("30", device.Server.State.Configuration.Stored[1000]);
                manager.Link.Close();
                // Once the link is closed, a read fails with a fixed message.
                Assert.Equal("Failed read configuration", (await manager.ReadConfiguration(Token)).Error);
            }
        }
    }
}
