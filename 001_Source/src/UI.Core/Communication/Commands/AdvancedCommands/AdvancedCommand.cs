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
        private readonly CommandId _commandId;
        private readonly byte[] _payload;

        public AdvancedCommand(byte protocolId, byte requestId, CommandId commandId, ResponseId expectedResponseId, byte[] payload, int timeoutOverride)
        {
            ProtocolId = protocolId;
            RequestId = requestId;
            _commandId = commandId;
            ExpectedResponseId = expectedResponseId;
            _payload = payload ?? new byte[0];
            TimeoutOverride = timeoutOverride;
        }

        public byte ProtocolId { get; }

        public byte RequestId { get; }

        public ResponseId ExpectedResponseId { get; }

        /// <summary>Milliseconds to wait for an answer; 0 keeps the connection's timeout.</summary>
        public int TimeoutOverride { get; }

        public byte[] ToBytes()
        {
            var bytes = new byte[Link.FrameHeaderSize + _payload.Length + 2];
            bytes[0] = Link.FrameStart;
            bytes[1] = ProtocolId;
            bytes[2] = RequestId;
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)_commandId), 0, bytes, 3, 2);
            Buffer.BlockCopy(EndianBitConverter.GetBytes((ushort)_payload.Length), 0, bytes, 5, 2);
            Buffer.BlockCopy(_payload, 0, bytes, Link.FrameHeaderSize, _payload.Length);
            ushort crc = Crc16.ComputeChecksum(bytes, 1, Link.FrameHeaderSize - 1 + _payload.Length);
            Buffer.BlockCopy(EndianBitConverter.GetBytes(crc), 0, bytes, bytes.Length - 2, 2);
            return bytes;
        }
    }
}
