/*
 * Tests PortFactory and the ports it creates. It checks ordered system port names, rejection of
 * bad names, a serial port that cannot open, and a Bluetooth port to a StubDevice. That port
 * writes, reads raw bytes, text and regex replies, runs commands, and detects the device going
 * away and coming back. DeviceInfoOperation runs against plain and TSM device states.
 * FlashOperationEvents is checked for the argument type and order of each raised event.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DeviceStub;
using Jalterex.FirmwareUpdater;
using Jalterex.FirmwareUpdater.Events;
using Xunit;

namespace Jalterex.Tests
{
    public class FirmwareUpdaterTests
    {
        [Fact]
        public void PortNamesAreTheSystemsSorted()
        {
            var names = PortFactory.Default.PortNames();

            Assert.Equal(SerialPort.GetPortNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
            // The result is a SortedSet whose comparer ignores case and puts COM10 after com2, so
            // the numbers in the names are ordered by value: 1, 2, 10.
            var comparer = ((SortedSet<string>)names).Comparer;
            Assert.Equal(new[] { "COM1", "com2", "COM10" }, new SortedSet<string>(new[] { "COM10", "COM1", "com2" }, comparer));
        }

        [Fact]
        public void CreateRejectsANameThatIsNeitherComNorBluetooth()
        {
            // A name that is neither a COM name nor a Bluetooth address throws at creation, before
            // any open.
            Assert.Throws<ArgumentException>(() => PortFactory.Default.Create("not-a-port"));
        }

        [Fact]
        public async Task MissingComPortFailsToOpen()
        {
            using (var port = PortFactory.Default.Create("COM97"))
            {
                // A COM name gives a COM port even when no such port exists. Opening it returns
                // false rather than throwing.
                Assert.Equal(PortType.COM, port.Type);
                Assert.False(await port.OpenAsync(5000));
            }
        }

        [Fact]
        public async Task BtPortOpensWritesReadsAndCloses()
        {
            using (var device = new StubDevice())
            using (var port = PortFactory.Default.Create(device.Address))
            {
                Assert.Equal(PortType.BlueTooth, port.Type);
                Assert.True(await port.OpenAsync(5000));

                // Nothing has been sent yet, so the 200 ms read times out and returns -1.
                Assert.Equal(-1, await port.ReadAsync(new byte[64], 200));
                Assert.True(await port.WriteStringAsync(".ver\r\n"));
                var head = new byte[4];
                // A 4-byte buffer gets exactly 4 bytes, and ReadStringAsync then returns the rest
                // of the same reply line.
                Assert.Equal(4, await port.ReadAsync(head, 5000));
                Assert.Equal("VER:FMB:03.28.07.Rev.00\r\n", Encoding.ASCII.GetString(head) + await port.ReadStringAsync(5000));

                Assert.True(await port.WriteAsync(Encoding.ASCII.GetBytes(".imei\r\n")));
                // ReadRegexAsync returns the Match, and group 1 holds the IMEI digits.
                var imei = await port.ReadRegexAsync(new Regex(@"IMEI:(\d+)\r\n"), 5000);
                Assert.Equal("356307042441013", imei.Groups[1].Value);

                using (var cancellation = new CancellationTokenSource(5000))
                {
                    // ExecuteAsync writes the command and returns the reply's match for the
                    // pattern. The token bounds the wait.
                    var version = await port.ExecuteAsync(".ver\r\n", new Regex(@"VER:(\w+):"), cancellation.Token);
                    Assert.Equal("FMB", version.Groups[1].Value);
                }

                Assert.True(await port.CloseAsync(5000));
                // After closing, a write reports false instead of throwing.
                Assert.False(await port.WriteStringAsync(".ver\r\n"));
            }
        }

        [Fact]
        public async Task WaitsForRemovalAndArrival()
        {
            using (var device = new StubDevice())
            using (var port = PortFactory.Default.Create(device.Address))
            {
                // The stub's TCP port is kept so the server can restart on the same port, which
                // the arrival wait relies on.
                var tcpPort = device.Server.Port;
                // Started before the stop, the wait must still be pending after 500 ms and
                // completes true only once the server stops.
                var removal = port.WaitForRemovalAsync(15000);
                await Task.Delay(500);
                Assert.False(removal.IsCompleted);
                device.Server.Stop();
                Assert.True(await removal);

                var arrival = port.WaitForArrivalAsync(15000);
                await Task.Delay(500);
                Assert.False(arrival.IsCompleted);
                device.Server.Start(tcpPort);
                Assert.True(await arrival);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DeviceInfoReadsTypeVersionAndImei(bool tsm)
        {
            // The TSM state is paired with a port created as TSM, and the plain state with
            // Unknown, which comes back as FMB.
            var state = tsm ? DeviceState.TsmDevice() : DeviceState.Plain();
            using (var device = new StubDevice(state))
            using (var port = PortFactory.Default.Create(device.Address, tsm ? DeviceType.TSM : DeviceType.Unknown))
            {
                Assert.True(await port.OpenAsync(5000));

                var info = await port.ExecuteAsync(DeviceInfoOperation.Default);

                Assert.Equal(tsm ? DeviceType.TSM : DeviceType.FMB, info.Type);
                Assert.Equal(state.Version, info.VersionText);
                Assert.Equal(tsm ? new Version(1, 2, 3) : new Version(3, 28, 7), info.Version);
                Assert.Equal(state.Imei, info.IMEI);
            }
        }

        [Fact]
        public async Task DeviceInfoIsEmptyWhenTheDeviceDoesNotAnswer()
        {
            using (var device = new StubDevice(DeviceState.Plain()))
            using (var port = PortFactory.Default.Create(device.Address, DeviceType.TSM))
            {
                Assert.True(await port.OpenAsync(5000));

                // A plain device reached through a port created as TSM gets the shared
                // Device.Empty instance, compared by reference.
                Assert.Same(Device.Empty, await port.ExecuteAsync(DeviceInfoOperation.Default));
            }
        }

        [Fact]
        public void FlashOperationEventsRaiseTypedArgs()
        {
            var events = new FlashOperationEvents();
            var seen = new List<object>();
            events.Started += (s, e) => seen.Add("started");
            events.Finished += (s, e) => seen.Add("finished");
            events.Notification += (s, e) => seen.Add(e);
            var error = new InvalidOperationException();

            // Seven raises add exactly seven entries. RaiseStarted and RaiseFinished therefore
            // fire only their own events, and each of the other five fires only Notification, with
            // its own args type.
            events.RaiseStarted();
            events.RaiseStart(FlashOperationState.OpenPort);
            events.RaiseProgress(FlashOperationState.Transmit, 2, 5);
            events.RaiseError(FlashOperationState.Header, error);
            events.RaiseFailed(FlashOperationState.LastPacket);
            events.RaiseCompleted(FlashOperationState.ClosePort);
            events.RaiseFinished();

            Assert.Equal("started", seen[0]);
            Assert.Equal(FlashOperationState.OpenPort, Assert.IsType<FlashOperationStartEventArgs>(seen[1]).State);
            var progress = Assert.IsType<FlashOperationProgressEventArgs>(seen[2]);
            Assert.Equal((FlashOperationState.Transmit, 2, 5), (progress.State, progress.Index, progress.Count));
            var failure = Assert.IsType<FlashOperationErrorEventArgs>(seen[3]);
            Assert.Equal((FlashOperationState.Header, error), (failure.State, failure.Exception));
            Assert.Equal(FlashOperationState.LastPacket, Assert.IsType<FlashOperationFailedEventArgs>(seen[4]).State);
            Assert.Equal(FlashOperationState.ClosePort, Assert.IsType<FlashOperationCompletedEventArgs>(seen[5]).State);
            Assert.Equal("finished", seen[6]);
        }
    }
}
