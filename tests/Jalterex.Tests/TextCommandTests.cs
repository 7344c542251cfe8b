/*
 * Drives ConnectionManager's text commands end to end against an in-process stub device reached
 * through its Bluetooth address mapping. Each test opens a Session, which pairs one StubDevice
 * with one Bluetooth ConnectionManager and connects. It then sends commands and checks both the
 * returned results and the stub's own state. Tests steer the device's answers by editing its
 * configuration or by inserting a handler ahead of its own. Until waits for effects that land
 * after a command returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStub;
using Jalterex.Firmware;
using UI.Core.Communication.ConnectionManagers;
using UI.Core.Communication.DeviceExceptionalFeatures;
using UI.Core.Helpers.Enums;
using Xunit;

namespace Jalterex.Tests
{
    /// <summary>Text commands (reset, keyword, SIM PIN, reboot, UART boot mode, Bluetooth control, log capture) through ConnectionManager over Bluetooth to stubs/Device.</summary>
    public class TextCommandTests
    {
        /// <summary>
        /// Each read creates a new CancellationTokenSource, so every call gets its own 20-second
        /// deadline instead of one shared clock.
        /// </summary>
        private static CancellationToken Token => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        /// <summary>
        /// Property initializers run in declaration order, so Device and its environment mapping
        /// exist before Manager is created.
        /// </summary>
        private sealed class Session : IDisposable
        {
            public StubDevice Device { get; } = new StubDevice();

            public ConnectionManager Manager { get; } = ConnectionManager.CreateBlueTooth();

            /// <summary>
            /// The live stub configuration, so tests can inspect what the device stored and change
            /// what it will answer next.
            /// </summary>
            public ConfigurationState Config => Device.Server.State.Configuration;

            /// <summary>
            /// Returning this lets construction and connection chain inside a using statement, and
            /// a failed connect fails the test with the manager's error text.
            /// </summary>
            public async Task<Session> Connect()
            {
                var connected = await Manager.Connect(Device.Address, Token);
                Assert.True(connected.IsSuccess, connected.Error);
                return this;
            }

            /// <summary>
            /// Disconnecting and connecting again starts a new session, which the keyword test
            /// relies on to find the device locked again.
            /// </summary>
            public async Task Reconnect()
            {
                await Manager.Disconnect(Device.Address, Token);
                await Connect();
            }

            /// <summary>
            /// Closes the manager's link, then removes the device's address mapping and stops its
            /// server.
            /// </summary>
            public void Dispose()
            {
                Manager.Link.Close();
                Device.Dispose();
            }
        }

        /// <summary>
        /// Polls up to 100 times at 20 ms, about two seconds, then asserts once more so a condition
        /// that never holds fails the test.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(20);
            Assert.True(condition());
        }

        [Fact]
        public async Task ResetToDefaultRestoresAndStoresTheDefaults()
        {
            using (var s = await new Session().Connect())
            {
                // The stub keeps parameter values as strings, so the stored 30 is checked as "30".
                var stored = await s.Manager.StoreConfiguration(new Dictionary<int, object> { { 2004, "gps.example.org" }, { 1000, 30 } }, new DeviceFeatures(), Token);
                Assert.True(stored.IsSuccess, stored.Error);
                Assert.Equal("30", s.Config.Stored[1000]);

                var reset = await s.Manager.ResetToDefault(Token);
                Assert.True(reset.IsSuccess, reset.Error);
                // Both the stub's stored value for 2004 and the read-back value for 1000 change,
                // so the reset restores and stores the defaults.
                Assert.Equal("fleet.example.com", s.Config.Stored[2004]);
                var read = await s.Manager.ReadConfiguration(Token);
                Assert.Equal("60", read.Value.Single(v => (int)v.Key == 1000).Value);

                // a device that does not answer the store command fails the reset after the manager's timeout
                s.Device.Server.Handlers.Insert(0, (c, b, n) => Encoding.ASCII.GetString(b, 0, Math.Min(n, 9)) == "cfg_save\r" ? 9 : DeviceConnection.NotMine);
                // The inserted handler runs first and consumes the 9 bytes of "cfg_save\r" without
                // replying, while any other input returns NotMine and passes on. No token is
                // given, so only the manager's own timeout can end the call, and WhenAny with 45
                // seconds checks that it does.
                var silent = s.Manager.ResetToDefault(CancellationToken.None);
                Assert.Same(silent, await Task.WhenAny(silent, Task.Delay(TimeSpan.FromSeconds(45))));
                Assert.Equal("Failed get responce", (await silent).Error);
                // Removes the silent handler so the stub answers normally for the rest of the
                // test.
                s.Device.Server.Handlers.RemoveAt(0);

                s.Config.Keyword = "secret1"; // a keyword the session has not entered: the device refuses
                Assert.Equal("Reset failed", (await s.Manager.ResetToDefault(Token)).Error);
            }
        }

        [Fact]
        public async Task KeywordSetEnterStatusChangeRemoveAndUnlock()
        {
            using (var s = await new Session().Connect())
            {
                var m = s.Manager;
                // Keyword refusals come back inside Value with their own Error, not as a failed
                // outer result.
                Assert.Equal("Keyword and its repeat differ", (await m.SetKeyword("abcd1234", "abcd9999", Token)).Value.Error);
                var set = (await m.SetKeyword("abcd1234", "abcd1234", Token)).Value;
                Assert.True(set.IsAccepted && set.IsSet && !set.IsLocked);

                await s.Reconnect();
                var status = (await m.GetKeywordStatus(Token)).Value;
                Assert.True(status.IsSet && status.IsLocked);
                var wrong = (await m.EnterKeyword("nope1234", Token)).Value;
                Assert.True(!wrong.IsAccepted && wrong.IsLocked && wrong.Error == "Wrong keyword");
                Assert.False((await m.EnterKeyword("abcd1234", Token)).Value.IsLocked);
                Assert.False((await m.ChangeKeyword("nope1234", "efgh5678", Token)).Value.IsAccepted);
                Assert.True((await m.ChangeKeyword("abcd1234", "efgh5678", Token)).Value.IsAccepted);
                Assert.Equal("efgh5678", s.Config.Keyword);

                await m.Disconnect(s.Device.Address, Token);
                // These overloads take the address and work while the link is down; the reply is
                // trimmed before it is compared with the stub's code, so surrounding whitespace is
                // tolerated.
                var fresh = await m.GetKeywordStatus(s.Device.Address, true, Token);
                Assert.True(fresh.Value.IsLocked);
                var code = await m.GetUnlockCode(s.Device.Address, Token);
                Assert.True(code.IsSuccess, code.Error);
                Assert.Equal(s.Device.Server.State.UnlockCode(), code.Value.Trim());

                await s.Connect();
                Assert.Equal("Wrong unlock code", (await m.UnlockDevice("00000000", Token)).Value.Error);
                var unlocked = (await m.UnlockDevice(code.Value, Token)).Value;
                Assert.True(unlocked.IsAccepted && !unlocked.IsSet);
                // Once the keyword is gone, asking for an unlock code fails at the result level
                // with "Invalid response".
                Assert.Equal("Invalid response", (await m.GetUnlockCode(s.Device.Address, Token)).Error);

                await s.Connect();
                await m.SetKeyword("wxyz0000", "wxyz0000", Token);
                Assert.False((await m.RemoveKeyword(Token)).Value.IsSet);
            }
        }

        [Fact]
        public async Task SimPinOperationsActOnTheActiveSim()
        {
            using (var s = await new Session().Connect())
            {
                var address = s.Device.Address;
                // A wrong PIN leaves 2 attempts, and the right PIN brings the count back to 3.
                var wrong = (await s.Manager.SimPinOperation(address, SimPinOperationCode.EnterPin, "9999", null, Token)).Value;
                Assert.True(!wrong.IsSuccess && !wrong.IsReady && wrong.AttemptsLeft == 2 && wrong.Error == "Wrong PIN");
                var entered = (await s.Manager.SimPinOperation(address, SimPinOperationCode.EnterPin, "1234", null, Token)).Value;
                Assert.True(entered.IsSuccess && entered.IsReady && entered.AttemptsLeft == 3);
                // A two-digit new PIN is refused, while "4321" is accepted.
                Assert.False((await s.Manager.SimPinOperation(address, SimPinOperationCode.ChangePin, "1234", "12", Token)).Value.IsSuccess);
                Assert.True((await s.Manager.SimPinOperation(address, SimPinOperationCode.ChangePin, "1234", "4321", Token)).Value.IsSuccess);
                Assert.False((await s.Manager.SimPinOperation(address, SimPinOperationCode.DisablePin, "4321", null, Token)).Value.IsPinEnabled);
                Assert.Equal(2, (await s.Manager.SimPinOperation(address, SimPinOperationCode.ToggleActiveSim, null, null, Token)).Value.ActiveSim);
                // Sims[0] still holds "4321" after the active SIM becomes 2, so the PIN operations
                // acted on the first SIM while it was active.
                Assert.Equal("4321", s.Config.Sims[0].Pin);
            }
        }

        [Fact]
        public async Task RebootDropsTheLinkAndTheDeviceComesBack()
        {
            using (var s = await new Session().Connect())
            {
                Assert.True((await s.Manager.Reboot(Token)).IsSuccess);
                await Until(() => s.Config.Reboots == 1);
                // The reboot drops the link, so commands fail until the session connects again.
                Assert.True((await s.Manager.GetDeviceInfo(Token)).IsFailure);
                await s.Connect();
                Assert.Equal(s.Device.Server.State.Imei, (await s.Manager.GetDeviceInfo(Token)).Value.Imei);
            }
        }

        [Fact]
        public async Task UartBootModeStatusComesFromTheDevice()
        {
            using (var s = await new Session().Connect())
            {
                Assert.Equal(UartBootModeStatusType.Ok, (await s.Manager.GetUartBootModeStatus(Token)).Value);
                s.Config.UartBootStatus = UartBootStatus.NoSdCard;
                Assert.Equal(UartBootModeStatusType.NoSdCard, (await s.Manager.GetUartBootModeStatus(Token)).Value);
                // With no value in the answer, the error starts with "Invalid uart boot mode
                // status".
                s.Config.UartBootStatus = null; // the device answers without a value
                Assert.StartsWith("Invalid uart boot mode status", (await s.Manager.GetUartBootModeStatus(Token)).Error);
            }
        }

        [Fact]
        public async Task BluetoothControlScansPairsAndClears()
        {
            using (var s = await new Session().Connect())
            {
                var m = s.Manager;
                // The two addresses the stub reports as discovered; the array comparison also
                // checks their order.
                string first = "A4:C1:38:2F:11:22", second = "D0:03:DF:55:66:77";
                Assert.True((await m.EnableDiscoverable(Token)).Value.IsDiscoverable);
                Assert.True((await m.StartScan(Token)).Value.IsScanning);
                Assert.True((await m.GetScanState(Token)).Value.IsScanning);
                Assert.False((await m.StopScan(Token)).Value.IsScanning);
                Assert.Equal(new[] { first, second }, (await m.GetDiscoveredList(Token)).Value.DiscoveredDevices);

                Assert.Equal("No such device", (await m.StartPairing("00:00:00:00:00:01", Token)).Value.Error);
                Assert.Equal("PIN_REQUIRED", (await m.StartPairing(first, Token)).Value.PairingStatus);
                // A wrong PIN ends the attempt with FAILED, so pairing is started again before the
                // right PIN is sent.
                Assert.Equal("FAILED", (await m.EnterPin("9999", Token)).Value.PairingStatus);
                await m.StartPairing(first, Token);
                Assert.Equal(new[] { first }, (await m.EnterPin("1234", Token)).Value.PairedDevices);
                Assert.Equal("PAIRED", (await m.GetPairingStatus(Token)).Value.PairingStatus);
                await m.StartPairing(second, Token);
                // The paired list later holds second, so the stub accepts "0000" for that device.
                await m.EnterPin("0000", Token);

                Assert.Equal(new[] { second }, (await m.ClearPairedByAddress(first, Token)).Value.PairedDevices);
                // Clearing an address that is no longer paired reports "No such device".
                Assert.Equal("No such device", (await m.ClearPairedByAddress(first, Token)).Value.Error);
                Assert.Empty((await m.ClearAllPairedList(Token)).Value.PairedDevices);
                Assert.Empty((await m.GetPairedList(Token)).Value.PairedDevices);
            }
        }

        [Fact]
        public async Task CaptureLogHoldsTheDeviceLogLinesAndTurnsTheLogOff()
        {
            using (var s = await new Session().Connect())
            {
                // Captures device log output for 600 ms.
                var log = await s.Manager.CaptureLog(TimeSpan.FromMilliseconds(600), Token);
                Assert.True(log.IsSuccess, log.Error);
                // Splits the capture on '\r' and needs at least two "[LOG " lines carrying the
                // device IMEI; the full capture is the failure message.
                Assert.True(log.Value.ToString().Split('\r').Count(x => x.StartsWith("[LOG ") && x.Contains(s.Device.Server.State.Imei)) >= 2, log.Value.ToString());
                // The log switch may turn off after the capture returns, so this polls instead of
                // asserting once.
                await Until(() => !s.Config.LogEnabled);
            }
        }
    }
}
