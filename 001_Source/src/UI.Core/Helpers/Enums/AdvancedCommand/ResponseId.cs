namespace UI.Core.Helpers.Enums.AdvancedCommand
{
    /// <summary>Advanced (binary) response ids, as the device numbers them.</summary>
    public enum ResponseId : ushort
    {
        /// <summary>Payload: a big-endian count (what remains, or how many packets follow).</summary>
        Ack = 0x8000,
        RecordsMetadata = 0x8001,
        RecordsCount = 0x8002,
        Records = 0x8003,
        StatusData = 0x8010,
        ExtendedStatusData = 0x8011,
        SensorIds = 0x8015,
        TsmConnectionState = 0x8026,
        DownloadItem = 0x8029,
        FileDataPacketAck = 0x802A,
        DownloadItemItemChunk = 0x802B,
        FileManagementRequestResponse = 0x802C,
        BleDeviceInfo = 0x8030,
        BleServices = 0x8031,
        AccCaptureState = 0x8040,
        AccData = 0x8042,
        RequestLvCanProgramNumbersInfoMessage = 0x8050,
        LockCommandResult = 0x8060,
        LoginListContinuity = 0x8070,
        /// <summary>The device refused the request; payload: one byte, the reason.</summary>
        Nack = 0x80FF
    }
}
