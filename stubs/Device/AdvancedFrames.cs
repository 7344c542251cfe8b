// Stands in for the Jalterex tracker (the device itself): its advanced (binary) frames and their dispatch.
//
// Frame, both directions: 0x02, protocol id (1), request id (1), command id (request) or response id (answer) (2),
// payload length (2), payload, CRC-16/ARC (2) over every byte after 0x02 up to the end of the payload. Numbers big-endian.
// Every answer carries the protocol id and request id of its request (AdvancedRequest.Reply does that).
//
// Registering a handler for a command id (FileStore.cs does so for file management):
//   - an instance method of DeviceState `void Name(AdvancedRequest request)` marked `[AdvancedCommand(0x0029)]`
//     (collected once per DeviceState into AdvancedHandlers), or
//   - `state.AdvancedHandlers[0x0029] = request => ...;` (a dictionary: command id -> handler; it replaces what is there).
// A handler answers with `request.Reply(responseId, payload)` as many times as the command needs (none: not answered),
// or refuses with `request.Nack(code)`. A request with no handler gets Nack(UnknownCommand); one whose CRC is wrong
// gets Nack(BadCrc). A handler that throws (e.g. a payload too short) answers Nack(BadPayload).
// Formatting the SD card (0x0020, AdvancedCommands.cs) drops the Files under "/sd/" and calls the partial method
// `partial void FormatSdCardFiles();` of DeviceState, which a store of other SD card contents may implement.
//
// The device's numbers (UI.Core's CommandId / ResponseId hold the same):
//   commands  0x0001 records read request   0x0002 records read confirm  0x0003 records delete
//             0x0010 status data            0x0011 extended status data  0x0012 IO info       0x0013 OBD info
//             0x0014 LVCAN info             0x0015 LLS fuel sensor ids   0x0016 Dallas temperature sensor ids
//             0x0020 format SD card         0x0021..0x0024 reset sent data / received data / sent SMS / received SMS counters
//             0x0025 DOUT                   0x0026 check TSM connection
//             0x0029 file management        0x002A file data packet      0x002B file download request
//             0x0030 discover BLE devices   0x0031 BLE services          0x0040/41/42 start / stop / upload accelerometer data
//             0x0050 LV-CAN program numbers 0x0060..0x0063 lock connect / status / unlock / password change
//             0x0070 login list ids
//   answers   0x8000 ack (payload: a 4-byte count - records remaining, packets that follow, ...)   0x80FF nack (payload: 1 byte code)
//             0x8001 records metadata (8-byte total)  0x8002 records count (2-byte count, 2-byte CRC of the records)  0x8003 records
//             0x8010 status data packet  0x8011 extended status data packet  0x8015 sensor ids  0x8026 TSM state
//             0x8029 download item (file management answer)  0x802A file data ack/nack  0x802B download item chunk
//             0x802C file management request response (a 4-byte count of the packets that follow)
//             0x8030 BLE device  0x8031 BLE services  0x8040 accelerometer capture state  0x8042 accelerometer data
//             0x8050 LV-CAN program numbers info  0x8060 lock command answer  0x8070 login list continuity
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DeviceStub
{
    /// <summary>One advanced request, as the device received it; answers go back over its connection.</summary>
    public sealed class AdvancedRequest
    {
        public const ushort AckId = 0x8000;
        public const ushort NackId = 0x80FF;
        public const byte UnknownCommand = 1;
        public const byte BadCrc = 2;
        public const byte BadPayload = 3;

        private readonly DeviceConnection _connection;

        public AdvancedRequest(DeviceConnection connection, byte protocolId, byte requestId, ushort commandId, byte[] payload)
        {
            _connection = connection;
            ProtocolId = protocolId;
            RequestId = requestId;
            CommandId = commandId;
            Payload = payload;
        }

        public byte ProtocolId { get; }

        public byte RequestId { get; }

        public ushort CommandId { get; }

        public byte[] Payload { get; }

        /// <summary>Sends one answer frame of this request's protocol id and request id.</summary>
        public void Reply(ushort responseId, byte[] payload)
        {
            _connection.Send(Frame(ProtocolId, RequestId, responseId, payload ?? new byte[0]));
        }

        /// <summary>Acknowledges with a 4-byte count (what remains, or how many packets follow).</summary>
        public void Ack(int count)
        {
            Reply(AckId, BigEndian(count, 4));
        }

        public void Nack(byte code)
        {
            Reply(NackId, new[] { code });
        }

        public static byte[] Frame(byte protocolId, byte requestId, ushort id, byte[] payload)
        {
            var frame = new byte[7 + payload.Length + 2];
            frame[0] = 0x02;
            frame[1] = protocolId;
            frame[2] = requestId;
            frame[3] = (byte)(id >> 8);
            frame[4] = (byte)id;
            frame[5] = (byte)(payload.Length >> 8);
            frame[6] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, frame, 7, payload.Length);
            var crc = Crc(frame, 1, 6 + payload.Length);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>CRC-16/ARC.</summary>
        public static ushort Crc(byte[] bytes, int offset, int count)
        {
            ushort crc = 0;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>The low <paramref name="size"/> bytes of <paramref name="value"/>, big-endian.</summary>
        public static byte[] BigEndian(long value, int size)
        {
            var bytes = new byte[size];
            for (var i = size - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }

        public static long ReadBigEndian(byte[] bytes, int offset, int size)
        {
            long value = 0;
            for (var i = 0; i < size; i++)
                value = (value << 8) | bytes[offset + i];
            return value;
        }
    }

    public delegate void AdvancedHandler(AdvancedRequest request);

    /// <summary>Marks a <c>void Name(AdvancedRequest)</c> method of <see cref="DeviceState"/> as the handler of a command id.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AdvancedCommandAttribute : Attribute
    {
        public AdvancedCommandAttribute(ushort commandId)
        {
            CommandId = commandId;
        }

        public ushort CommandId { get; }
    }

    public partial class DeviceState
    {
        private const int FrameHeader = 7;
        private IDictionary<ushort, AdvancedHandler> _advancedHandlers;

        /// <summary>Command id → handler; filled from the [AdvancedCommand] methods, open to more.</summary>
        public IDictionary<ushort, AdvancedHandler> AdvancedHandlers
        {
            get
            {
                lock (this)
                {
                    return _advancedHandlers ?? (_advancedHandlers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Select(m => (Method: m, Attribute: m.GetCustomAttribute<AdvancedCommandAttribute>()))
                        .Where(x => x.Attribute != null)
                        .ToDictionary(x => x.Attribute.CommandId, x => (AdvancedHandler)x.Method.CreateDelegate(typeof(AdvancedHandler), this)));
                }
            }
        }

        [DeviceHandler(5)]
        private int AdvancedFrames(DeviceConnection connection, byte[] buffer, int count)
        {
            if (buffer[0] != 0x02)
                return DeviceConnection.NotMine;
            if (count < FrameHeader)
                return DeviceConnection.NeedMore;

            var length = FrameHeader + (buffer[5] << 8 | buffer[6]) + 2;
            if (count < length)
                return DeviceConnection.NeedMore;

            var payload = new byte[length - FrameHeader - 2];
            Buffer.BlockCopy(buffer, FrameHeader, payload, 0, payload.Length);
            var request = new AdvancedRequest(connection, buffer[1], buffer[2], (ushort)(buffer[3] << 8 | buffer[4]), payload);
            var crc = (ushort)(buffer[length - 2] << 8 | buffer[length - 1]);
            if (crc != AdvancedRequest.Crc(buffer, 1, length - 3))
            {
                request.Nack(AdvancedRequest.BadCrc);
            }
            else if (!AdvancedHandlers.TryGetValue(request.CommandId, out var handler))
            {
                request.Nack(AdvancedRequest.UnknownCommand);
            }
            else
            {
                try
                {
                    lock (this)
                    {
                        handler(request);
                    }
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException || ex is FormatException)
                {
                    request.Nack(AdvancedRequest.BadPayload);
                }
            }

            return length;
        }
    }
}
