using System;
using SerialPortWrapper;
using UI.Core.Helpers.Enums.AdvancedCommand;

namespace UI.Core.Communication.Commands.AdvancedCommands
{
    /// <summary>
    /// A binary request: 0x02, protocol id, request id, command id (2 bytes), payload length (2 bytes), payload,
    /// CRC-16/ARC (2 bytes) over every byte after 0x02 up to the end of the payload; numbers big-endian.
    /// </summary>
    public sealed class AdvancedCommand : ICommand
    {
        public AdvancedCommand(byte protocolId, byte requestId, CommandId commandId, ResponseId expectedResponseId, byte[] payload, int timeoutOverride)
        {
            ProtocolId = protocolId;
            RequestId = requestId;
            CommandId = commandId;
            ExpectedResponseId = expectedResponseId;
            Payload = payload ?? new byte[0];
            TimeoutOverride = timeoutOverride;
        }

        public byte ProtocolId { get; }

        public byte RequestId { get; }

        public CommandId CommandId { get; }

        public ResponseId ExpectedResponseId { get; }

        public byte[] Payload { get; }

        /// <summary>Milliseconds to wait for an answer; 0 keeps the connection's timeout.</summary>
        public int TimeoutOverride { get; }

        public byte[] ToBytes()
        {
            var bytes = new byte[Link.FrameHeaderSize + Payload.Length + 2];
            bytes[0] = Link.FrameStart;
            bytes[1] = ProtocolId;
            bytes[2] = RequestId;
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)CommandId), 0, bytes, 3, 2);
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)Payload.Length), 0, bytes, 5, 2);
            Buffer.BlockCopy(Payload, 0, bytes, Link.FrameHeaderSize, Payload.Length);
            ushort crc = Crc16.ComputeChecksum(bytes, 1, Link.FrameHeaderSize - 1 + Payload.Length);
            Buffer.BlockCopy(EndianBitConverter.GetBytes(crc), 0, bytes, bytes.Length - 2, 2);
            return bytes;
        }
    }
}
