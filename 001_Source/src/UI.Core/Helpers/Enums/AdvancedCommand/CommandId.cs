namespace UI.Core.Helpers.Enums.AdvancedCommand
{
    /// <summary>Advanced (binary) command ids, as the device numbers them.</summary>
    public enum CommandId : ushort
    {
        RecordsReadRequest = 0x0001,
        RecordsReadConfirm = 0x0002,
        RecordsDelete = 0x0003,
        GetStatusData = 0x0010,
        GetExtendedStatusData = 0x0011,
        RequestIoInfo = 0x0012,
        RequestObdInfo = 0x0013,
        RequestLvcanInfo = 0x0014,
        RequestLlsFuelIds = 0x0015,
        RequestDallasTemperatureIds = 0x0016,
        FormatSdCard = 0x0020,
        ResetSentDataCounters = 0x0021,
        ResetReceivedDataCounters = 0x0022,
        ResetSentSmsCounters = 0x0023,
        ResetReceivedSmsCounters = 0x0024,
        Dout = 0x0025,
        CheckTsmConnection = 0x0026,
        FileManagement = 0x0029,
        FileDataPacket = 0x002A,
        FileDownloadRequest = 0x002B,
        StartDiscoveringBleDevices = 0x0030,
        GetBleAvailableServices = 0x0031,
        StartCapturingAccData = 0x0040,
        StopCapturingAccData = 0x0041,
        UploadCapturedAccData = 0x0042,
        RequestLvCanProgramNumbers = 0x0050,
        ConnectToLock = 0x0060,
        UpdateLockStatus = 0x0061,
        UnlockLock = 0x0062,
        LockPasswordChange = 0x0063,
        RequestLoginListIds = 0x0070
    }
}
