namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>How an announced upload goes: packets to send, bytes per packet, packets after which the device answers.</summary>
    public sealed class FileUploadInfo
    {
        /// <summary>
        /// Stored as received; a byte caps the packets between answers at 255.
        /// </summary>
        public FileUploadInfo(uint expectedDataPackets, ushort payloadChunkSize, byte numberOfPacketsBeforeAck)
        {
            ExpectedDataPackets = expectedDataPackets;
            PayloadChunkSize = payloadChunkSize;
            NumberOfPacketsBeforeAck = numberOfPacketsBeforeAck;
        }

        public uint ExpectedDataPackets { get; }

        public ushort PayloadChunkSize { get; }

        public byte NumberOfPacketsBeforeAck { get; }
    }
}
