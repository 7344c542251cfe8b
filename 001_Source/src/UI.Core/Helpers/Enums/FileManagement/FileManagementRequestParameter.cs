namespace UI.Core.Helpers.Enums.FileManagement
{
    /// <summary>
    /// Parameter ids of a file management request (2 bytes, big-endian, followed by a length byte and the value).
    /// The device's replies use the same ids (1 answer type, 2 return code, 3 packets before ACK, 8 number of files, 11 folder name).
    /// </summary>
    public enum FileManagementRequestParameter : ushort
    {
        Command = 0x0001,
        NumberOfPackets = 0x0004,
        PacketSize = 0x0005,
        Crc = 0x0006,
        FileSize = 0x0007,
        RequestingPath = 0x0009,
        Download = 0x000A,
        Upload = 0x000D
    }
}
