namespace UI.Core.Helpers.Enums.FileManagement
{
    /// <summary>
    /// What a file management request asks for; sent as the value of <see cref="FileManagementRequestParameter.Command"/>
    /// and echoed by the device as the answer type of its reply.
    /// </summary>
    public enum FileManagementCommand : byte
    {
        RemoveFile = 0x00,
        UploadFile = 0x01,
        DownloadFile = 0x02,
        FileInfo = 0x04
    }
}
