using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Functional;
using log4net;
using UI.Core.Communication.Models.FileManagement;
using UI.Core.Helpers.Enums.FileManagement;

namespace UI.Core.Helpers
{
    /// <summary>
    /// Requests about the device's certificate files (root certificate, device certificate, device private key), which the device
    /// keeps at paths of its own: they are named by kind, not by path.
    /// </summary>
    public static class CertificatesUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Task<FileManagement> GenerateDownloadRequestParameters(FileManagementRequestParameterDownloadValue certificateType)
        {
            return Task.FromResult(new FileManagement(FileManagementCommand.DownloadFile, new[]
            {
                new FileManagementParameter(FileManagementRequestParameter.Download, FileManagementParameterValue<byte>.Create((byte)certificateType))
            }));
        }

        /// <summary>
        /// Announces the upload of a certificate file; its kind comes from its content: a PEM private key is the device private key,
        /// a self-signed certificate (PEM or DER) the root certificate, any other certificate the device certificate.
        /// </summary>
        public static async Task<Result<CommandParametersInfo>> GenerateUploadNotificationParameters(string filePath, CancellationToken cancellationToken)
        {
            Result<byte[]> fileBytes = await UploadFileUtils.ReadFile(filePath, cancellationToken).ConfigureAwait(false);
            if (fileBytes.IsFailure)
            {
                return Result.Fail<CommandParametersInfo>(fileBytes.Error);
            }

            Result<FileManagementRequestParameterDownloadValue> certificateType = GetCertificateType(fileBytes.Value);
            if (certificateType.IsFailure)
            {
                return Result.Fail<CommandParametersInfo>($"File '{filePath}': {certificateType.Error}", Log);
            }

            Log.Info($"File '{filePath}' is a {certificateType.Value}");
            var target = new FileManagementParameter(FileManagementRequestParameter.Upload, FileManagementParameterValue<byte>.Create((byte)certificateType.Value));
            return Result.Ok(UploadFileUtils.CreateUploadParameters(target, fileBytes.Value));
        }

        private static Result<FileManagementRequestParameterDownloadValue> GetCertificateType(byte[] fileBytes)
        {
            string text = Encoding.ASCII.GetString(fileBytes);
            if (text.Contains("PRIVATE KEY-----"))
            {
                return Result.Ok(FileManagementRequestParameterDownloadValue.DevicePrivateKey);
            }

            try
            {
                using (X509Certificate2 certificate = text.Contains("-----BEGIN CERTIFICATE-----")
                    ? X509Certificate2.CreateFromPem(text)
                    : X509CertificateLoader.LoadCertificate(fileBytes))
                {
                    bool selfSigned = certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData);
                    return Result.Ok(selfSigned ? FileManagementRequestParameterDownloadValue.RootCertificate : FileManagementRequestParameterDownloadValue.DeviceCertificate);
                }
            }
            catch (CryptographicException ex)
            {
                return Result.Fail<FileManagementRequestParameterDownloadValue>($"not a certificate or a private key ({ex.Message})");
            }
        }
    }
}
