/*
 * Each test opens a Session, which starts a StubDevice, connects a Bluetooth ConnectionManager to
 * its address and sets the status protocol features. The test then issues commands through the
 * manager and checks the results against the stub's DeviceState, or checks the changes those
 * commands made to it. Tests also edit that state between calls to steer later replies, as the
 * dout, TSM, CAN-bus and lock cases do. Disposing the Session tears down the manager's link and
 * then the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStub;
using SerialPortWrapper;
using UI.Core.Communication.ConnectionManagers;
using UI.Core.Communication.DeviceExceptionalFeatures;
using UI.Core.Communication.Models;
using UI.Core.Conventions;
using UI.Core.Factory.DynamicProperties;
using UI.Core.Helpers.Enums;
using UI.Core.Helpers.Enums.AdvancedCommand;
using Xunit;

namespace Jalterex.Tests
{
    /// <summary>Advanced (binary) commands (records, status, sensors, actions, BLE, accelerometer, LV-CAN, locks, login list, protocol version) through ConnectionManager over Bluetooth to stubs/Device.</summary>
    public class AdvancedCommandTests
    {
        /// <summary>
        /// The getter builds a new source on every read, so each awaited call gets its own
        /// 20-second deadline, counted from when that call's Token was read rather than from the
        /// start of the test.
        /// </summary>
        private static CancellationToken Token => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        /// <summary>
        /// Pairs the stub device with a manager already connected to it, so a test reaches the
        /// device's state only through State and sends commands only through Manager.
        /// </summary>
        private sealed class Session : IDisposable
        {
            private readonly StubDevice _device;

            private Session(StubDevice device, ConnectionManager manager)
            {
                _device = device;
                Manager = manager;
            }

            public ConnectionManager Manager { get; }

            public DeviceState State => _device.Server.State;

            /// <summary>
            /// The connection must succeed before the features are set, and features must be set
            /// before any command is sent, because several commands are refused without the
            /// matching feature. The default None enables none of them.
            /// </summary>
            public static async Task<Session> Open(StatusProtocolFeatures features = StatusProtocolFeatures.None)
            {
                var device = new StubDevice();
                var manager = ConnectionManager.CreateBlueTooth();
                var connected = await manager.Connect(device.Address, Token);
                Assert.True(connected.IsSuccess, connected.Error);
                manager.UpdateStatusProtocolFeatures(features);
                return new Session(device, manager);
            }

            /// <summary>
            /// The manager's link is closed before the device is disposed, so the device goes away
            /// only after the client side has hung up.
            /// </summary>
            public void Dispose()
            {
                Manager.Link.Close();
                _device.Dispose();
            }
        }

        /// <summary>
        /// Single throws if no value or more than one value has the id, so a response that repeats
        /// or omits a key fails the test here instead of returning a wrong value.
        /// </summary>
        private static object Value(List<ResponseValue> values, ushort id) => values.Single(v => (ushort)v.Key == id).Value;

        [Fact]
        public async Task ReadRecordsWritesImeiAndRecords_DeletingOnlyWhenAllowed()
        {
            using (var session = await Session.Open())
            {
                var file = new FileInfo(Path.Combine(Path.GetTempPath(), $"records-{Guid.NewGuid():N}.bin"));
                var records = session.State.Records.SelectMany(r => r).ToArray();
                var imei = session.State.Imei;

                // The last argument says whether records are deleted from the device after
                // reading; false must leave all 7 records on the device.
                var kept = await session.Manager.ReadRecords(imei, file, Token, false);

                Assert.True(kept.IsSuccess, kept.Error);
                // The expected file is a zero byte, then one byte holding the IMEI length, then
                // the ASCII IMEI, then every record's bytes in order. For a 15-digit IMEI the
                // prefix is 0, 15 followed by 15 bytes.
                Assert.Equal(new byte[] { 0, (byte)imei.Length }.Concat(Encoding.ASCII.GetBytes(imei)).Concat(records), File.ReadAllBytes(file.FullName));
                Assert.Equal(7, session.State.Records.Count);

                var deleted = await session.Manager.ReadRecords(imei, file, Token, true);

                Assert.True(deleted.IsSuccess, deleted.Error);
                // The length equals the first file's size, so the second read replaced the file's
                // contents rather than appending to them.
                Assert.Equal(records.Length + 2 + imei.Length, file.Length);
                Assert.Empty(session.State.Records);
                // With the records already deleted, a further read fails with this message instead
                // of writing an empty file.
                Assert.Equal("There are no records", (await session.Manager.ReadRecords(imei, file, Token, true)).Error);
                file.Delete();
            }
        }

        [Fact]
        public async Task StatusValuesComeFromTheDevicesState()
        {
            // OBD and LV-CAN status are requested below, so both features are enabled; the last
            // test shows the OBD query is refused without its feature.
            using (var session = await Session.Open(StatusProtocolFeatures.ObdStatus | StatusProtocolFeatures.LvCanStatus))
            {
                // Setting Douts[1] before the IO status query is what makes id 180 report 1 below.
                session.State.Douts[1] = true;

                var status = await session.Manager.GetInternalDeviceStatus(Token);
                var power = await session.Manager.GetExtendedDeviceStatus(ExtendedStatusDataGroup.Power, Token);
                var io = await session.Manager.GetIoDeviceStatus(Token);
                var obd = await session.Manager.GetObdDeviceStatus(Token);
                var lvcan = await session.Manager.GetLvcanDeviceStatus(Token);

                Assert.Equal(8, status.Value.Count); // two packets
                Assert.Equal(session.State.Imei, Value(status.Value, 1));
                Assert.Equal(session.State.SentSmsCounter, Value(status.Value, 12));
                Assert.Equal(session.State.ExternalVoltage, Value(power.Value, 66));
                Assert.Equal((byte)1, Value(io.Value, 180));
                Assert.Equal((short)850, Value(obd.Value, 36));
                Assert.Equal(63, Value(lvcan.Value, 84));
            }
        }

        [Fact]
        public async Task SensorIdsAreTheDevicesLlsAndDallasIds()
        {
            using (var session = await Session.Open())
            {
                var lls = await session.Manager.GetSenorsIds(SensorType.LLS, Token);
                var dallas = await session.Manager.GetSenorsIds(SensorType.Dallas, Token);

                Assert.Equal(session.State.LlsSensorIds, lls.Value);
                // Dallas ids arrive as one byte array with eight bytes per sensor; each chunk is
                // read with EndianBitConverter.ToInt64 and cast to ulong. For example, a 16-byte
                // reply gives two ids, taken from offsets 0 and 8.
                Assert.Equal(session.State.DallasSensorIds, Enumerable.Range(0, dallas.Value.Length / 8).Select(i => (ulong)EndianBitConverter.ToInt64(dallas.Value, i * 8)));
            }
        }

        [Fact]
        public async Task DeviceActionsChangeItsState()
        {
            using (var session = await Session.Open())
            {
                var manager = session.Manager;
                var state = session.State;

                state.Files["/sd/dump/log1.bin"] = new byte[] { 1, 2, 3 };
                state.Files["/cert/root_ca.pem"] = new byte[] { 4 };
                // Formatting must drop the file under /sd/dump but keep the one under /cert, which
                // the next assertion checks.
                Assert.True((await manager.FormatMicroSd(new DeviceFeatures(), Token)).IsSuccess);
                Assert.Equal(new[] { "/cert/root_ca.pem" }, state.Files.Keys);
                Assert.True((await manager.ResetSentData(Token)).IsSuccess);
                Assert.True((await manager.ResetReceivedData(Token)).IsSuccess);
                Assert.True((await manager.ResetSentSms(Token)).IsSuccess);
                Assert.True((await manager.ResetReceivedSms(Token)).IsSuccess);
                // Each of the four reset commands must bring its own counter to zero.
                Assert.Equal(new uint[] { 0, 0, 0, 0 }, new[] { state.SentDataCounter, state.ReceivedDataCounter, state.SentSmsCounter, state.ReceivedSmsCounter });

                // Outputs are numbered from 1 in commands but indexed from 0 in Douts, so output 2
                // is Douts[1]. Output 9 is outside the range the device accepts.
                Assert.True((await manager.ToggleOnDout(2, Token)).IsSuccess);
                Assert.True(state.Douts[1]);
                Assert.True((await manager.ToggleOffDout(2, Token)).IsSuccess);
                Assert.False(state.Douts[1]);
                Assert.Contains("invalid parameters", (await manager.ToggleOnDout(9, Token)).Error);

                // The TSM check fails until the state marks a TSM as connected, then succeeds on
                // the same session.
                Assert.Equal("No TSM connected", (await manager.CheckTsmConnection(Token)).Error);
                state.TsmConnected = true;
                Assert.True((await manager.CheckTsmConnection(Token)).IsSuccess);
            }
        }

        [Fact]
        public async Task BleDevicesAndTheirServices()
        {
            using (var session = await Session.Open())
            {
                var devices = await session.Manager.DiscoverBleDevices(Token);
                // Only the first three response values, which belong to the first device, are
                // searched, so key 1 picks out that device's address.
                var address = (byte[])Value(devices.Value.Take(3).ToList(), 1);
                var services = await session.Manager.GetBleServices(address, Token);
                // An address that matches none of the state's BLE devices must be rejected, which
                // the last assertion checks.
                var unknown = await session.Manager.GetBleServices(new byte[6], Token);

                // Key 2 marks each device name, so the names in the response must match the
                // state's device list in order.
                Assert.Equal(session.State.BleDevices.Select(d => d.Name), devices.Value.Where(v => (ushort)v.Key == 2).Select(v => v.Value));
                Assert.Equal(session.State.BleDevices[0].Address, address);
                Assert.Equal(session.State.BleDevices[0].Services.Values, services.Value.Select(v => v.Value));
                Assert.Contains("invalid parameters", unknown.Error);
            }
        }

        [Fact]
        public async Task AccelerometerCaptureIsKeptAndUploaded()
        {
            using (var session = await Session.Open())
            {
                // A capture time of 0 is rejected. A second start while a capture is running is
                // also rejected, so stop must come before the upload.
                Assert.Equal("Invalid accelerometer capture time", (await session.Manager.StartCaptureAcc(0, Token)).Error);
                Assert.True((await session.Manager.StartCaptureAcc(10, Token)).IsSuccess);
                Assert.Equal("Accelerometer data capture is already running", (await session.Manager.StartCaptureAcc(10, Token)).Error);
                Assert.True((await session.Manager.StopCaptureAcc(Token)).IsSuccess);

                // The upload writes into the temp folder and returns one result per packet in the
                // state, each holding 10 coordinates.
                var results = await session.Manager.UploadAccData(session.State.Imei, Path.GetTempPath(), Token);

                Assert.True(results.IsSuccess, results.Error);
                Assert.Equal(session.State.AccPackets.Count, results.Value.Count);
                Assert.All(results.Value, r => Assert.Equal(10, r.AccCoordinates.Count));
                // The test pins the second coordinate of the first result to X 1, Y -1, Z 1000.
                Assert.Equal(new[] { 1, -1, 1000 }, new[] { results.Value[0].AccCoordinates[1].X, results.Value[0].AccCoordinates[1].Y, results.Value[0].AccCoordinates[1].Z });
            }
        }

        [Fact]
        public async Task LvCanProgramNumbersAfterTheAutoScan_OrNoCanBus()
        {
            using (var session = await Session.Open(StatusProtocolFeatures.LvCanStatus))
            {
                var numbers = await session.Manager.GetLvCanProgramNumbers(Token);
                // Clearing CanConnected on the same session makes the next query fail with a
                // CAN-bus error instead of returning program numbers.
                session.State.CanConnected = false;
                var noCan = await session.Manager.GetLvCanProgramNumbers(Token);

                Assert.Equal(session.State.LvCanProgramNumbers, numbers.Value);
                Assert.Equal("CAN bus not connected", noCan.Error);
            }
        }

        [Fact]
        public async Task Tst100LockConnectStatusPasswordAndUnlock()
        {
            using (var session = await Session.Open(StatusProtocolFeatures.Tst100LockFunctionality))
            {
                var manager = session.Manager;
                var tstLock = new TstLock(1, new ByteDynamicProperty(303, 1, 0, 2), new StringDynamicProperty(304, "D8:3A:DD:10:55:01"));
                // The stranger lock is set up the same way but with an address the device has not
                // discovered.
                var stranger = new TstLock(2, new ByteDynamicProperty(303, 1, 0, 2), new StringDynamicProperty(304, "01:02:03:04:05:06"));

                Assert.Equal("Lock not discovered", (await manager.ExecuteLockCommand(stranger, CommandId.ConnectToLock, Token)).Error);
                // A status update fails before a connect, so ConnectToLock must come first for
                // later lock commands to succeed.
                Assert.Equal("No response from lock", (await manager.ExecuteLockCommand(tstLock, CommandId.UpdateLockStatus, Token)).Error);
                Assert.True((await manager.ExecuteLockCommand(tstLock, CommandId.ConnectToLock, Token)).IsSuccess);
                Assert.True((await manager.ExecuteLockCommand(tstLock, CommandId.UpdateLockStatus, Token)).IsSuccess);

                // A password change with the wrong current password is refused and leaves the
                // stored password unchanged. Only "123456" is accepted as the current one.
                tstLock.PasswordModel.CurrentPassword = "000000";
                tstLock.PasswordModel.NewPassword = "654321";
                Assert.Equal("Invalid password", (await manager.ExecuteLockCommand(tstLock, CommandId.LockPasswordChange, Token)).Error);
                tstLock.PasswordModel.CurrentPassword = "123456";
                Assert.True((await manager.ExecuteLockCommand(tstLock, CommandId.LockPasswordChange, Token)).IsSuccess);
                // The state keys locks by the address with colons removed, so "D8:3A:DD:10:55:01"
                // becomes "D83ADD105501".
                Assert.Equal("654321", session.State.Locks["D83ADD105501"].Password);

                Assert.True((await manager.ExecuteLockCommand(tstLock, CommandId.UnlockLock, Token)).IsSuccess);
                Assert.False(session.State.Locks["D83ADD105501"].Locked);
            }
        }

        [Fact]
        public async Task LoginIdsAreTheDevicesList()
        {
            using (var session = await Session.Open())
            {
                var ids = await session.Manager.GetLogInIds(Token);

                Assert.Equal(session.State.LoginIds, ids.Value);
            }
        }

        [Fact]
        public async Task CommandsNeedTheProtocolVersionAndFeature()
        {
            using (var session = await Session.Open())
            {
                var manager = session.Manager;
                // At protocol version 1.1, accelerometer capture is refused as an invalid command
                // while the SMS counter reset still works.
                manager.UpdateProtocolVersion(new Version(1, 1));
                Assert.Equal("Invalid command", (await manager.StartCaptureAcc(5, Token)).Error);
                Assert.True((await manager.ResetSentSms(Token)).IsSuccess);

                // At version 1.5, the OBD status query is still refused until the ObdStatus
                // feature is set, so this command needs both the version and the feature.
                manager.UpdateProtocolVersion(new Version(1, 5));
                Assert.Equal("Invalid command", (await manager.GetObdDeviceStatus(Token)).Error);
                manager.UpdateStatusProtocolFeatures(StatusProtocolFeatures.ObdStatus);
                Assert.True((await manager.GetObdDeviceStatus(Token)).IsSuccess);
            }
        }
    }
}
