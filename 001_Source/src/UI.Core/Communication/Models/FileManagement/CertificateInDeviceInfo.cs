using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>A certificate file that the device holds: its path in the device and which one it is.</summary>
    public sealed class CertificateInDeviceInfo
    {
        /// <summary>
        /// The type is the download parameter value that selects this certificate.
        /// </summary>
        public CertificateInDeviceInfo(string path, FileManagementRequestParameterDownloadValue type)
        {
            Path = path;
            Type = type;
        }

        public string Path { get; }

        public FileManagementRequestParameterDownloadValue Type { get; }
    }
}
