namespace UI.Core.Helpers.Enums.FileManagement
{
    /// <summary>Items the device keeps at places of its own, named by the value of the Download/Upload parameter.</summary>
    public enum FileManagementRequestParameterDownloadValue : byte
    {
        CaptureDump = 0x01,
        RootCertificate = 0x02,
        DeviceCertificate = 0x03,
        DevicePrivateKey = 0x04
    }
}
