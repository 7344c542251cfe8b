/*
 * Exercises ConnectionManager's file commands against a StubDevice whose State holds files as a
 * path-to-bytes map, so each result can be checked against that map. The first test seeds files,
 * then lists the dump folder, downloads whole files and single chunks, reads size and CRC, and
 * deletes. The second uploads PEM files and a data file, each by an announce step followed by
 * HandleFileDataSending, then reads the data back. Flags on the state (AnnounceDownloadResponses,
 * LoseUploadPacket) switch the stub to other behaviour for one step. File contents come from a
 * seeded Random, so they are the same on every run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SerialPortWrapper;
using UI.Core.Communication.ConnectionManagers;
using UI.Core.Helpers.Enums.FileManagement;
using Xunit;

namespace Jalterex.Tests
{
    /// <summary>File management (dump listing, download, file info, delete, certificates, upload) over Bluetooth to stubs/Device.</summary>
    public class FileManagementTests
    {
        /// <summary>
        /// Each access starts a fresh 20-second timeout.
        /// </summary>
        private static CancellationToken Token => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        /// <summary>
        /// A fixed seed gives the same bytes on every run, so a failure repeats.
        /// </summary>
        private static byte[] RandomBytes(int count, int seed)
        {
            var bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Asserts the connection succeeded and puts its error text into the failure message.
        /// </summary>
        private static async Task<ConnectionManager> Connect(StubDevice device)
        {
            var manager = ConnectionManager.CreateBlueTooth();
            var connected = await manager.Connect(device.Address, Token);
            Assert.True(connected.IsSuccess, connected.Error);
            return manager;
        }

        [Fact]
        public async Task ListsDumpDownloadsInfosAndDeletesFiles_MissingPathNotFound()
        {
            using (var device = new StubDevice())
            {
                var state = device.Server.State;
                var capture = RandomBytes(1300, 18);
                state.Files["/sd/dump/capture_001.bin"] = capture;
                state.Files["/sd/dump/capture_002.bin"] = RandomBytes(10, 19);
                // This file is outside the dump folder, so the listing below must leave it out.
                state.Files["/sd/other.txt"] = RandomBytes(5, 20);
                var manager = await Connect(device);
                try
                {
                    var dump = await manager.GetDumpFilesStructure(Token);
                    Assert.True(dump.IsSuccess, dump.Error);
                    Assert.Equal("/sd/dump", dump.Value.FolderName);
                    // Names come without the folder and in name order.
                    Assert.Equal(new[] { "capture_001.bin", "capture_002.bin" }, dump.Value.FileNames);

                    var path = dump.Value.FolderName + "/" + dump.Value.FileNames[0];
                    var download = await manager.DownloadFileFromPath(path, Token);
                    Assert.True(download.IsSuccess, download.Error);
                    Assert.True(download.Value.IsValid);
                    // At 512 bytes per chunk, 1300 bytes need 3 chunks: 512, 512 and 276.
                    Assert.Equal(3u, download.Value.ExpectedChunkCount);
                    Assert.Equal(capture, download.Value.FileBytes);

                    // Chunk ids start at 1, so chunk 2 holds bytes 512 to 1023.
                    var chunk = await manager.CaptureDump(2, Token);
                    Assert.True(chunk.IsSuccess, chunk.Error);
                    Assert.Equal(2u, chunk.Value.Id);
                    Assert.Equal(capture.Skip(512).Take(512), chunk.Value.ChunckBytes);
                    Assert.True((await manager.SendDownloadCompletedAck(true, Token)).IsSuccess);
                    Assert.True((await manager.CaptureDump(2, Token)).IsFailure); // the download is over

                    // With the flag on, the stub announces its download responses. The download is
                    // made with the third argument true and must still return the whole file.
                    state.AnnounceDownloadResponses = true;
                    var announced = await manager.DownloadFileFromPath(path, Token, true);
                    Assert.True(announced.IsSuccess && announced.Value.IsValid, announced.Error);
                    Assert.Equal(capture, announced.Value.FileBytes);
                    state.AnnounceDownloadResponses = false;

                    var info = await manager.RequestFileInfo(path, Token);
                    Assert.True(info.IsSuccess, info.Error);
                    Assert.Equal(capture.Length, info.Value.Size);
                    // The reported CRC matches Crc16 computed over the seeded bytes.
                    Assert.Equal(Crc16.ComputeChecksum(capture), info.Value.Crc);

                    // A path that does not exist fails with a fixed error text.
                    Assert.Equal("File was not found", (await manager.DownloadFileFromPath("/sd/dump/none.bin", Token)).Error);

                    var deleted = await manager.DeleteFilesFromDevice(path, Token);
                    Assert.True(deleted.IsSuccess, deleted.Error);
                    Assert.False(state.Files.ContainsKey(path));
                    // A second delete of the same path fails while the device's answer is parsed.
                    Assert.StartsWith("An error occured while parsing file removal ACK.", (await manager.DeleteFilesFromDevice(path, Token)).Error);
                    Assert.True((await manager.RequestFileInfo(path, Token)).IsFailure);
                    Assert.Equal(new[] { "capture_002.bin" }, (await manager.GetDumpFilesStructure(Token)).Value.FileNames);
                }
                finally
                {
                    manager.Link.Close();
                }
            }
        }

        [Fact]
        public async Task UploadsCertificatesAndFiles_ExistingFileRefused()
        {
            // A unique temporary folder per run holds the files to upload. It is removed in
            // finally.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalterex-files-" + Guid.NewGuid().ToString("N")));
            using (var device = new StubDevice())
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var state = device.Server.State;
                var manager = await Connect(device);
                try
                {
                    Assert.Empty((await manager.ListExistingCertificateFiles(Token)).Value);

                    var root = Path.Combine(directory.FullName, "root.pem");
                    // A self-signed P-256 certificate valid for one day is written as PEM, and its
                    // key as PKCS#8 PEM. Only their bytes matter to the upload.
                    File.WriteAllText(root, new CertificateRequest("CN=Jalterex Test Root", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem());
                    var privateKey = Path.Combine(directory.FullName, "device.key");
                    File.WriteAllText(privateKey, key.ExportPkcs8PrivateKeyPem());
                    foreach (var file in new[] { root, privateKey })
                    {
                        // The announce returns the upload description that HandleFileDataSending
                        // needs together with the file's bytes.
                        var announced = await manager.NotifyDeviceWithUploading(file, Token);
                        Assert.True(announced.IsSuccess, announced.Error);
                        var sent = await manager.HandleFileDataSending(File.ReadAllBytes(file), announced.Value, Token);
                        Assert.True(sent.IsSuccess, sent.Error);
                    }

                    var certificates = await manager.ListExistingCertificateFiles(Token);
                    Assert.True(certificates.IsSuccess, certificates.Error);
                    // The device lists the root certificate before the private key, and the path
                    // it reports for the root holds exactly the uploaded bytes.
                    Assert.Equal(new[] { FileManagementRequestParameterDownloadValue.RootCertificate, FileManagementRequestParameterDownloadValue.DevicePrivateKey }, certificates.Value.Select(x => x.Type));
                    Assert.Equal(File.ReadAllBytes(root), state.Files[certificates.Value[0].Path]);

                    // 3000 bytes: 6 packets of 512, answered after the 4th and the 6th; the radio loses packet 2 once and the device asks for it again
                    var data = Path.Combine(directory.FullName, "data.bin");
                    var bytes = RandomBytes(3000, 19);
                    File.WriteAllBytes(data, bytes);
                    state.LoseUploadPacket = 2;
                    var upload = await manager.NotifyDeviceWithUploadingFile(data, "/sd/dump/data.bin", Token);
                    Assert.True(upload.IsSuccess, upload.Error);
                    Assert.Equal(6u, upload.Value.ExpectedDataPackets);
                    var uploaded = await manager.HandleFileDataSending(bytes, upload.Value, Token);
                    Assert.True(uploaded.IsSuccess, uploaded.Error);
                    // LoseUploadPacket has gone from 2 back to 0, so the loss was applied and the
                    // upload still completed.
                    Assert.Equal(0, state.LoseUploadPacket);

                    Assert.Contains("data.bin", (await manager.GetDumpFilesStructure(Token)).Value.FileNames);
                    Assert.Equal(bytes.Length, (await manager.RequestFileInfo("/sd/dump/data.bin", Token)).Value.Size);
                    // Downloading the uploaded file closes the loop: it is valid and has the same
                    // bytes.
                    var back = await manager.DownloadFileFromPath("/sd/dump/data.bin", Token);
                    Assert.True(back.IsSuccess && back.Value.IsValid, back.Error);
                    Assert.Equal(bytes, back.Value.FileBytes);

                    var again = await manager.NotifyDeviceWithUploadingFile(data, "/sd/dump/data.bin", Token);
                    // The device refuses an upload to a path that already exists, and the manager
                    // reports the device's reason in the error text.
                    Assert.Equal("An error occured while parsing file upload ACK. File already exists. Delete old file before sending new one", again.Error);
                    // A local file that does not exist fails at the announce step.
                    Assert.True((await manager.NotifyDeviceWithUploadingFile(Path.Combine(directory.FullName, "none.bin"), "/sd/none.bin", Token)).IsFailure);

                    Assert.True((await manager.DeleteFilesFromDevice("/sd/dump/data.bin", Token)).IsSuccess);
                    Assert.False(state.Files.ContainsKey("/sd/dump/data.bin"));
                }
                finally
                {
                    // The link is closed and the folder deleted even when an assert fails.
                    manager.Link.Close();
                    directory.Delete(true);
                }
            }
        }
    }
}
