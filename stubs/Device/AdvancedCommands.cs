// Stands in for the Jalterex tracker (the device itself): its advanced commands other than file management
// (records, status, sensors, actions, BLE, accelerometer, LV-CAN, TST100 locks, login list). Numbers: AdvancedFrames.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStub
{
    public sealed class BleDevice
    {
        public byte[] Address { get; set; }

        public string Name { get; set; }

        public sbyte Rssi { get; set; }

        /// <summary>16-bit service UUID → service name.</summary>
        public IDictionary<ushort, string> Services { get; set; } = new Dictionary<ushort, string>();
    }

    public sealed class LockState
    {
        public byte Type { get; set; }

        public string Password { get; set; }

        public bool Locked { get; set; } = true;
    }

    public partial class DeviceState
    {
        private const ushort Ack = AdvancedRequest.AckId;
        private const int RecordsPerAnswer = 3;
        private const int ValuesPerStatusPacket = 4;
        private const int AccSamplesPerSecond = 10;
        private const byte LockOk = 0x10, LockNotDiscovered = 1, LockNoResponse = 2, LockInvalidPassword = 3, LockUnknownError = 4;

        private int _recordsSent;
        private int _lvCanScan;
        private bool _accRunning;
        private DateTime _accStart;
        private int _accSeconds;
        private readonly Dictionary<byte, string> _connectedLocks = new Dictionary<byte, string>();

        /// <summary>Records waiting to be read, oldest first (each: time stamp 8 bytes, priority 1, speed 2, satellites 1).</summary>
        public List<byte[]> Records { get; } = Enumerable.Range(0, 7)
            .Select(i => AdvancedRequest.BigEndian(1700000000000L + i * 60000L, 8).Concat(new[] { (byte)(i % 2) }).Concat(AdvancedRequest.BigEndian(40 + i, 2)).Concat(new[] { (byte)(6 + i) }).ToArray())
            .ToList();

        public uint SentDataCounter { get; set; } = 48213;

        public uint ReceivedDataCounter { get; set; } = 1307;

        public uint SentSmsCounter { get; set; } = 12;

        public uint ReceivedSmsCounter { get; set; } = 5;

        /// <summary>Digital outputs, DOUT1 first.</summary>
        public bool[] Douts { get; } = new bool[2];

        public ushort ExternalVoltage { get; set; } = 12450;

        public ushort BatteryVoltage { get; set; } = 4012;

        public byte GsmSignal { get; set; } = 4;

        public uint OperatorCode { get; set; } = 24602;

        public byte Satellites { get; set; } = 9;

        public bool TsmConnected { get; set; }

        public bool ObdConnected { get; set; } = true;

        /// <summary>OBD value id → value (36 engine RPM, 37 vehicle speed, 32 coolant temperature).</summary>
        public IDictionary<ushort, short> ObdValues { get; } = new Dictionary<ushort, short> { { 36, 850 }, { 37, 0 }, { 32, 87 } };

        public bool CanConnected { get; set; } = true;

        /// <summary>LV-CAN value id → value (81 speed, 84 fuel level, 85 engine RPM, 87 total mileage).</summary>
        public IDictionary<ushort, int> LvCanValues { get; } = new Dictionary<ushort, int> { { 81, 0 }, { 84, 63 }, { 85, 850 }, { 87, 184233 } };

        /// <summary>The program numbers that an LV-CAN auto-scan finds.</summary>
        public List<ushort> LvCanProgramNumbers { get; } = new List<ushort> { 1234, 5107 };

        public List<byte> LlsSensorIds { get; } = new List<byte> { 1, 2 };

        public List<ulong> DallasSensorIds { get; } = new List<ulong> { 0x28FF4C8A11160385UL, 0x28FF9D2A01170455UL, 0x28FF01B264150213UL };

        public List<BleDevice> BleDevices { get; } = new List<BleDevice>
        {
            new BleDevice { Address = new byte[] { 0xC4, 0x7C, 0x8D, 0x6A, 0x21, 0x0F }, Name = "EYE SENSOR", Rssi = -61, Services = { { 0x180F, "Battery" }, { 0x181A, "Environmental Sensing" } } },
            new BleDevice { Address = new byte[] { 0xD8, 0x3A, 0xDD, 0x10, 0x55, 0x01 }, Name = "TST100", Rssi = -74, Services = { { 0x180A, "Device Information" } } }
        };

        /// <summary>TST100 locks in range, by MAC address text.</summary>
        public IDictionary<string, LockState> Locks { get; } = new Dictionary<string, LockState>(StringComparer.OrdinalIgnoreCase)
        {
            { "D83ADD105501", new LockState { Type = 1, Password = "123456" } }
        };

        public List<ulong> LoginIds { get; } = new List<ulong> { 0x0000012345678901UL, 0x00000A0B0C0D0E0FUL };

        /// <summary>Accelerometer data packets of the last capture (time stamp, then X, Y, Z samples).</summary>
        public List<byte[]> AccPackets { get; } = new List<byte[]>();

        // ---- records

        [AdvancedCommand(0x0001)]
        private void RecordsReadRequest(AdvancedRequest request)
        {
            _recordsSent = 0;
            request.Ack(Records.Count);
            request.Reply(0x8001, AdvancedRequest.BigEndian(Records.Count, 8));
        }

        [AdvancedCommand(0x0002)]
        private void RecordsReadConfirm(AdvancedRequest request)
        {
            var remaining = Records.Count - _recordsSent;
            if (remaining <= 0)
            {
                request.Ack(0);
                return;
            }

            var records = Records.Skip(_recordsSent).Take(RecordsPerAnswer).ToList();
            var payload = records.SelectMany(x => x).ToArray();
            request.Reply(0x8002, AdvancedRequest.BigEndian(records.Count, 2).Concat(AdvancedRequest.BigEndian(AdvancedRequest.Crc(payload, 0, payload.Length), 2)).ToArray());
            request.Ack(remaining);
            request.Reply(0x8003, payload);
            _recordsSent += records.Count;
        }

        [AdvancedCommand(0x0003)]
        private void RecordsDelete(AdvancedRequest request)
        {
            Records.RemoveRange(0, _recordsSent);
            _recordsSent = 0;
            request.Ack(Records.Count);
        }

        // ---- status: an ack with the packet count, then that many packets of typed values

        [AdvancedCommand(0x0010)]
        private void StatusData(AdvancedRequest request)
        {
            SendStatus(request, 0x8010, null, new (ushort, object)[]
            {
                (1, Imei), (2, Version), (3, Type), (10, SentDataCounter), (11, ReceivedDataCounter),
                (12, SentSmsCounter), (13, ReceivedSmsCounter), (14, (uint)Records.Count)
            });
        }

        [AdvancedCommand(0x0011)]
        private void ExtendedStatusData(AdvancedRequest request)
        {
            var group = request.Payload[0];
            (ushort, object)[] values;
            switch (group)
            {
                case 1:
                    values = new (ushort, object)[] { (21, GsmSignal), (241, OperatorCode), (22, GsmSignal > 0) };
                    break;
                case 2:
                    values = new (ushort, object)[] { (69, (byte)(Satellites >= 4 ? 1 : 0)), (239, Satellites) };
                    break;
                case 3:
                    values = new (ushort, object)[] { (66, ExternalVoltage), (67, BatteryVoltage) };
                    break;
                case 4:
                    values = new (ushort, object)[] { (14, (uint)Records.Count), (15, (uint)AccPackets.Count) };
                    break;
                case 5:
                    values = new (ushort, object)[] { (16, (byte)BleDevices.Count) };
                    break;
                default:
                    throw new ArgumentException("unknown status group");
            }

            SendStatus(request, 0x8011, group, values);
        }

        [AdvancedCommand(0x0012)]
        private void IoInfo(AdvancedRequest request)
        {
            var values = new List<(ushort, object)> { (66, ExternalVoltage), (67, BatteryVoltage) };
            values.AddRange(Douts.Select((on, i) => ((ushort)(179 + i), (object)(byte)(on ? 1 : 0))));
            SendStatus(request, 0x8010, null, values);
        }

        [AdvancedCommand(0x0013)]
        private void ObdInfo(AdvancedRequest request)
        {
            SendStatus(request, 0x8010, null, ObdConnected ? ObdValues.Select(x => (x.Key, (object)x.Value)) : Enumerable.Empty<(ushort, object)>());
        }

        [AdvancedCommand(0x0014)]
        private void LvCanInfo(AdvancedRequest request)
        {
            SendStatus(request, 0x8010, null, CanConnected ? LvCanValues.Select(x => (x.Key, (object)x.Value)) : Enumerable.Empty<(ushort, object)>());
        }

        private static void SendStatus(AdvancedRequest request, ushort responseId, byte? group, IEnumerable<(ushort Id, object Value)> values)
        {
            var packets = values.Select((x, i) => (Index: i, Bytes: Typed(x.Id, x.Value)))
                .GroupBy(x => x.Index / ValuesPerStatusPacket)
                .Select(g => (group.HasValue ? new[] { group.Value } : new byte[0]).Concat(g.SelectMany(x => x.Bytes)).ToArray())
                .ToList();
            request.Ack(packets.Count);
            packets.ForEach(p => request.Reply(responseId, p));
        }

        /// <summary>A typed value: id (2), type (1), length (1, strings and bytes only), value; big-endian.</summary>
        public static byte[] Typed(ushort id, object value)
        {
            byte type;
            byte[] bytes;
            switch (value)
            {
                case byte v: type = 1; bytes = new[] { v }; break;
                case sbyte v: type = 2; bytes = new[] { (byte)v }; break;
                case short v: type = 3; bytes = AdvancedRequest.BigEndian(v, 2); break;
                case ushort v: type = 4; bytes = AdvancedRequest.BigEndian(v, 2); break;
                case int v: type = 5; bytes = AdvancedRequest.BigEndian(v, 4); break;
                case uint v: type = 6; bytes = AdvancedRequest.BigEndian(v, 4); break;
                case long v: type = 7; bytes = AdvancedRequest.BigEndian(v, 8); break;
                case ulong v: type = 8; bytes = AdvancedRequest.BigEndian((long)v, 8); break;
                case string v: type = 9; bytes = new[] { (byte)v.Length }.Concat(Encoding.ASCII.GetBytes(v)).ToArray(); break;
                case byte[] v: type = 10; bytes = new[] { (byte)v.Length }.Concat(v).ToArray(); break;
                case bool v: type = 11; bytes = new[] { (byte)(v ? 1 : 0) }; break;
                default: throw new ArgumentException("no wire type for " + value?.GetType());
            }

            return AdvancedRequest.BigEndian(id, 2).Concat(new[] { type }).Concat(bytes).ToArray();
        }

        // ---- sensors and actions

        [AdvancedCommand(0x0015)]
        private void LlsFuelIds(AdvancedRequest request)
        {
            request.Reply(0x8015, LlsSensorIds.ToArray());
        }

        [AdvancedCommand(0x0016)]
        private void DallasTemperatureIds(AdvancedRequest request)
        {
            request.Reply(0x8015, DallasSensorIds.SelectMany(x => AdvancedRequest.BigEndian((long)x, 8)).ToArray());
        }

        /// <summary>Where the SD card's files are, in <see cref="Files"/>.</summary>
        public const string SdCardRoot = "/sd/";

        /// <summary>May be implemented by a store of other SD card contents: formatting drops them.</summary>
        partial void FormatSdCardFiles();

        [AdvancedCommand(0x0020)]
        private void FormatSdCard(AdvancedRequest request)
        {
            foreach (var path in Files.Keys.Where(p => p.StartsWith(SdCardRoot, StringComparison.Ordinal)).ToList())
                Files.Remove(path);
            FormatSdCardFiles();
            AccPackets.Clear();
            request.Ack(0);
        }

        [AdvancedCommand(0x0021)]
        private void ResetSentData(AdvancedRequest request)
        {
            SentDataCounter = 0;
            request.Ack(0);
        }

        [AdvancedCommand(0x0022)]
        private void ResetReceivedData(AdvancedRequest request)
        {
            ReceivedDataCounter = 0;
            request.Ack(0);
        }

        [AdvancedCommand(0x0023)]
        private void ResetSentSms(AdvancedRequest request)
        {
            SentSmsCounter = 0;
            request.Ack(0);
        }

        [AdvancedCommand(0x0024)]
        private void ResetReceivedSms(AdvancedRequest request)
        {
            ReceivedSmsCounter = 0;
            request.Ack(0);
        }

        /// <summary>Payload: output number (1-based), 1 on / 0 off.</summary>
        [AdvancedCommand(0x0025)]
        private void Dout(AdvancedRequest request)
        {
            var number = request.Payload[0];
            if (number < 1 || number > Douts.Length)
                throw new ArgumentException("no such output");
            Douts[number - 1] = request.Payload[1] != 0;
            request.Ack(0);
        }

        [AdvancedCommand(0x0026)]
        private void CheckTsmConnection(AdvancedRequest request)
        {
            request.Reply(0x8026, new[] { (byte)(TsmConnected ? 0 : 1) });
        }

        // ---- BLE

        [AdvancedCommand(0x0030)]
        private void DiscoverBleDevices(AdvancedRequest request)
        {
            request.Ack(BleDevices.Count);
            foreach (var device in BleDevices)
                request.Reply(0x8030, Typed(1, device.Address).Concat(Typed(2, device.Name)).Concat(Typed(3, device.Rssi)).ToArray());
        }

        /// <summary>Payload: the 6-byte address. One packet per service: its index (2 bytes), then the typed value UUID → name.</summary>
        [AdvancedCommand(0x0031)]
        private void BleServices(AdvancedRequest request)
        {
            var device = BleDevices.FirstOrDefault(x => x.Address.SequenceEqual(request.Payload));
            if (device == null)
                throw new ArgumentException("unknown BLE device");

            request.Ack(device.Services.Count);
            var index = 0;
            foreach (var service in device.Services)
                request.Reply(0x8031, AdvancedRequest.BigEndian(index++, 2).Concat(Typed(service.Key, service.Value)).ToArray());
        }

        // ---- accelerometer: a capture of N seconds, 10 samples a second; stopping keeps what was taken

        [AdvancedCommand(0x0040)]
        private void StartAcc(AdvancedRequest request)
        {
            var seconds = request.Payload[0];
            if (seconds == 0)
            {
                request.Reply(0x8040, new byte[] { 2 });
                return;
            }

            EndAccCapture(false);
            if (_accRunning)
            {
                request.Reply(0x8040, new byte[] { 1 });
                return;
            }

            _accRunning = true;
            _accStart = DateTime.UtcNow;
            _accSeconds = seconds;
            AccPackets.Clear();
            request.Reply(0x8040, new byte[] { 0 });
        }

        [AdvancedCommand(0x0041)]
        private void StopAcc(AdvancedRequest request)
        {
            EndAccCapture(true);
            request.Ack(0);
        }

        [AdvancedCommand(0x0042)]
        private void UploadAcc(AdvancedRequest request)
        {
            EndAccCapture(false);
            request.Ack(AccPackets.Count);
            AccPackets.ForEach(p => request.Reply(0x8042, p));
        }

        /// <summary>Ends a running capture when stopped or when its time is over, keeping one packet per second it ran (at least one).</summary>
        private void EndAccCapture(bool stop)
        {
            var elapsed = (DateTime.UtcNow - _accStart).TotalSeconds;
            if (!_accRunning || (!stop && elapsed < _accSeconds))
                return;

            _accRunning = false;
            var seconds = Math.Max(1, Math.Min(_accSeconds, (int)Math.Ceiling(elapsed)));
            var start = new DateTimeOffset(_accStart).ToUnixTimeMilliseconds();
            for (var s = 0; s < seconds; s++)
            {
                var samples = Enumerable.Range(0, AccSamplesPerSecond)
                    .SelectMany(k => new[] { 10 * s + k, -(10 * s + k), 1000 }.SelectMany(v => AdvancedRequest.BigEndian(v, 2)));
                AccPackets.Add(AdvancedRequest.BigEndian(start + s * 1000L, 8).Concat(samples).ToArray());
            }
        }

        // ---- LV-CAN program numbers: no CAN → empty; else started (1) → in progress (2) → the numbers (0xFFFF when none)

        [AdvancedCommand(0x0050)]
        private void LvCanProgramNumbersScan(AdvancedRequest request)
        {
            if (!CanConnected)
            {
                request.Reply(0x8050, new byte[0]);
                return;
            }

            _lvCanScan = (_lvCanScan + 1) % 3;
            if (_lvCanScan != 0)
            {
                request.Reply(0x8050, new[] { (byte)_lvCanScan });
                return;
            }

            var numbers = LvCanProgramNumbers.Count > 0 ? LvCanProgramNumbers : new List<ushort> { 0xFFFF };
            request.Reply(0x8050, numbers.SelectMany(x => AdvancedRequest.BigEndian(x, 2)).ToArray());
        }

        // ---- TST100 locks: answers are (lock number, return code); 0x10 success

        /// <summary>Payload: number, type, MAC address text.</summary>
        [AdvancedCommand(0x0060)]
        private void ConnectToLock(AdvancedRequest request)
        {
            var number = request.Payload[0];
            var mac = Encoding.ASCII.GetString(request.Payload, 2, request.Payload.Length - 2).Replace(":", string.Empty);
            byte code;
            if (!Locks.TryGetValue(mac, out var state))
            {
                code = LockNotDiscovered;
            }
            else if (state.Type != request.Payload[1])
            {
                code = LockNoResponse;
            }
            else
            {
                _connectedLocks[number] = mac;
                code = LockOk;
            }

            request.Reply(0x8060, new[] { number, code });
        }

        [AdvancedCommand(0x0061)]
        private void UpdateLockStatus(AdvancedRequest request)
        {
            request.Reply(0x8060, new[] { request.Payload[0], ConnectedLock(request.Payload[0]) != null ? LockOk : LockNoResponse });
        }

        [AdvancedCommand(0x0062)]
        private void UnlockLock(AdvancedRequest request)
        {
            var state = ConnectedLock(request.Payload[0]);
            if (state != null)
                state.Locked = false;
            request.Reply(0x8060, new[] { request.Payload[0], state != null ? LockOk : LockNoResponse });
        }

        /// <summary>Payload: number, current password, new password (the current one has the length of the lock's password).</summary>
        [AdvancedCommand(0x0063)]
        private void LockPasswordChange(AdvancedRequest request)
        {
            var number = request.Payload[0];
            var state = ConnectedLock(number);
            var passwords = Encoding.ASCII.GetString(request.Payload, 1, request.Payload.Length - 1);
            byte code;
            if (state == null)
                code = LockNoResponse;
            else if (!passwords.StartsWith(state.Password, StringComparison.Ordinal))
                code = LockInvalidPassword;
            else if (passwords.Length == state.Password.Length)
                code = LockUnknownError;
            else
            {
                state.Password = passwords.Substring(state.Password.Length);
                code = LockOk;
            }

            request.Reply(0x8060, new[] { number, code });
        }

        private LockState ConnectedLock(byte number)
        {
            return _connectedLocks.TryGetValue(number, out var mac) && Locks.TryGetValue(mac, out var state) ? state : null;
        }

        // ---- login list: continuity 0 (whole list), then the ids, 8 bytes each

        [AdvancedCommand(0x0070)]
        private void LoginListIds(AdvancedRequest request)
        {
            request.Reply(0x8070, new byte[] { 0 }.Concat(LoginIds.SelectMany(x => AdvancedRequest.BigEndian((long)x, 8))).ToArray());
        }
    }
}
