namespace UI.Core.Communication.Responses.AdvancedResponses
{
    /// <summary>A file in the device: its CRC-16/ARC and size in bytes.</summary>
    public sealed class DeviceFileInfo
    {
        /// <summary>
        /// Stored as received, without checks.
        /// </summary>
        public DeviceFileInfo(int crc, int size)
        {
            Crc = crc;
            Size = size;
        }

        public int Crc { get; }

        public int Size { get; }
    }
}
