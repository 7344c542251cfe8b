// Stands in for the Jalterex tracker (the device itself): its file store and the file management commands.
//
// File management (command 0x0029): the payload is parameters, each id (2 bytes), value length (1 byte), value; numbers
// big-endian, a string value is its length (1 byte) and ASCII. Request parameters: 0x0001 command (0 remove, 1 upload,
// 2 download, 4 file info), 0x0004 number of packets (4), 0x0005 packet size (2), 0x0006 CRC-16/ARC (2), 0x0007 file size (4),
// 0x0009 path (string), 0x000A item to download (1 capture dump listing, 2 root certificate, 3 device certificate,
// 4 device private key), 0x000D item to upload (the certificate kinds).
// Every answer (0x8029) starts with 0x0001 answer type (the command) and 0x0002 return code (0 OK, 1 general error,
// 2 file exists, 3 not found, 4 wrong download path, 5 wrong parameters, 6 no space), then:
//   download of a path: 0x0004 packets (4), 0x0005 packet size (2), 0x0006 CRC (2), 0x0007 file size (4); then the chunks
//     (0x802B: chunk number (4, from 1), bytes); with AnnounceDownloadResponses, a 0x802C frame with the count 1 comes first;
//   capture dump listing: first an ack (0x8000) with the count 1, then 0x000B folder (string), 0x0008 number of files (2),
//     0x0009 file name (string) each;
//   certificate: 0x0009 its path (return code 3 when the device has none);
//   upload: 0x0003 packets before an ack (1);  file info: 0x0007 size (4), 0x000C CRC (4);  remove: nothing more.
// File data packet (0x002A): packet number (4, from 1), bytes; answered (0x802A: code, packet number (4)) after every
// PacketsBeforeAck-th packet and after the last: 0 OK, 1 success (file stored), 2 resend that packet, 3 data error.
// File download request (0x002B): 0x02 + chunk number (4) sends that chunk of the last download again (0x802B);
// 0x00 (success) / 0x03 (failure) ends the download, unanswered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStub
{
    public partial class DeviceState
    {
        private const ushort FileAnswerId = 0x8029;
        private const ushort FileDataAckId = 0x802A;
        private const ushort ChunkId = 0x802B;
        private const ushort FileResponsesCountId = 0x802C;

        private const byte RemoveCommand = 0, UploadCommand = 1, DownloadCommand = 2, InfoCommand = 4;
        private const byte ReturnOk = 0, ReturnExists = 2, ReturnNotFound = 3, ReturnWrongPath = 4, ReturnWrongParameters = 5, ReturnNoSpace = 6;

        private Upload _upload;
        private byte[] _download;

        /// <summary>The files the device holds, by path.</summary>
        public IDictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>The folder whose files the capture dump listing names.</summary>
        public string DumpFolder { get; set; } = "/sd/dump";

        /// <summary>Where the device keeps its certificate files, by item (2 root certificate, 3 device certificate, 4 private key).</summary>
        public IDictionary<byte, string> CertificatePaths { get; } = new Dictionary<byte, string>
        {
            { 2, "/cert/root_ca.pem" }, { 3, "/cert/device.crt" }, { 4, "/cert/device.key" }
        };

        public byte PacketsBeforeAck { get; set; } = 4;

        public ushort DownloadChunkSize { get; set; } = 512;

        public int FileStoreCapacity { get; set; } = 4 * 1024 * 1024;

        /// <summary>Firmware that first announces the count of download answers (0x802C) before the download answer.</summary>
        public bool AnnounceDownloadResponses { get; set; }

        /// <summary>A file data packet number that the radio loses the first time it is sent (0: none).</summary>
        public int LoseUploadPacket { get; set; }

        private sealed class Upload
        {
            public string Path;
            public byte[] Bytes;
            public int Packets;
            public int PacketSize;
            public ushort Crc;
            public bool[] Received;
            public int Highest;
        }

        [AdvancedCommand(0x0029)]
        private void FileManagement(AdvancedRequest request)
        {
            var parameters = ReadParameters(request.Payload);
            if (!parameters.TryGetValue(0x0001, out var command) || command.Length != 1)
                throw new ArgumentException("No file management command");

            switch (command[0])
            {
                case DownloadCommand:
                    Download(request, parameters);
                    break;
                case UploadCommand:
                    StartUpload(request, parameters);
                    break;
                case InfoCommand:
                    FileInfo(request, parameters);
                    break;
                case RemoveCommand:
                    var path = PathParameter(parameters, 0x0009);
                    var removed = path != null && Files.Remove(path);
                    request.Reply(FileAnswerId, FileAnswer(RemoveCommand, path == null ? ReturnWrongParameters : removed ? ReturnOk : ReturnNotFound));
                    break;
                default:
                    request.Reply(FileAnswerId, FileAnswer(command[0], ReturnWrongParameters));
                    break;
            }
        }

        private void Download(AdvancedRequest request, IDictionary<ushort, byte[]> parameters)
        {
            var path = PathParameter(parameters, 0x0009);
            if (path == null && parameters.TryGetValue(0x000A, out var item) && item.Length == 1)
            {
                if (item[0] == 1)
                {
                    request.Ack(1);
                    request.Reply(FileAnswerId, DumpListing());
                }
                else if (CertificatePaths.TryGetValue(item[0], out var certificatePath))
                {
                    request.Reply(FileAnswerId, Files.ContainsKey(certificatePath)
                        ? FileAnswer(DownloadCommand, ReturnOk, Parameter(0x0009, Text(certificatePath)))
                        : FileAnswer(DownloadCommand, ReturnNotFound));
                }
                else
                {
                    request.Reply(FileAnswerId, FileAnswer(DownloadCommand, ReturnWrongPath));
                }
                return;
            }

            if (AnnounceDownloadResponses)
                request.Reply(FileResponsesCountId, AdvancedRequest.BigEndian(1, 4));
            if (path == null || !Files.TryGetValue(path, out var bytes))
            {
                request.Reply(FileAnswerId, FileAnswer(DownloadCommand, path == null ? ReturnWrongParameters : ReturnNotFound));
                return;
            }

            _download = bytes;
            var chunks = (bytes.Length + DownloadChunkSize - 1) / DownloadChunkSize;
            request.Reply(FileAnswerId, FileAnswer(DownloadCommand, ReturnOk,
                Parameter(0x0004, AdvancedRequest.BigEndian(chunks, 4)),
                Parameter(0x0005, AdvancedRequest.BigEndian(DownloadChunkSize, 2)),
                Parameter(0x0006, AdvancedRequest.BigEndian(AdvancedRequest.Crc(bytes, 0, bytes.Length), 2)),
                Parameter(0x0007, AdvancedRequest.BigEndian(bytes.Length, 4))));
            for (var chunk = 1; chunk <= chunks; chunk++)
                request.Reply(ChunkId, Chunk(chunk));
        }

        private byte[] DumpListing()
        {
            var prefix = DumpFolder.TrimEnd('/') + "/";
            var names = Files.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal) && x.IndexOf('/', prefix.Length) < 0)
                .Select(x => x.Substring(prefix.Length)).OrderBy(x => x, StringComparer.Ordinal).ToList();
            var parameters = new List<byte[]> { Parameter(0x000B, Text(DumpFolder)), Parameter(0x0008, AdvancedRequest.BigEndian(names.Count, 2)) };
            parameters.AddRange(names.Select(x => Parameter(0x0009, Text(x))));
            return FileAnswer(DownloadCommand, ReturnOk, parameters.ToArray());
        }

        private byte[] Chunk(int chunk)
        {
            var offset = (chunk - 1) * DownloadChunkSize;
            var length = Math.Min(DownloadChunkSize, _download.Length - offset);
            if (chunk < 1 || length <= 0)
                throw new ArgumentException($"No chunk {chunk}");
            return AdvancedRequest.BigEndian(chunk, 4).Concat(_download.Skip(offset).Take(length)).ToArray();
        }

        [AdvancedCommand(0x002B)]
        private void FileDownloadRequest(AdvancedRequest request)
        {
            if (_download == null)
                throw new ArgumentException("No download in progress");
            if (request.Payload[0] == 0x02)
                request.Reply(ChunkId, Chunk((int)AdvancedRequest.ReadBigEndian(request.Payload, 1, 4)));
            else
                _download = null;
        }

        private void FileInfo(AdvancedRequest request, IDictionary<ushort, byte[]> parameters)
        {
            var path = PathParameter(parameters, 0x0009);
            if (path == null || !Files.TryGetValue(path, out var bytes))
            {
                request.Reply(FileAnswerId, FileAnswer(InfoCommand, path == null ? ReturnWrongParameters : ReturnNotFound));
                return;
            }

            request.Reply(FileAnswerId, FileAnswer(InfoCommand, ReturnOk,
                Parameter(0x0007, AdvancedRequest.BigEndian(bytes.Length, 4)),
                Parameter(0x000C, AdvancedRequest.BigEndian(AdvancedRequest.Crc(bytes, 0, bytes.Length), 4))));
        }

        private void StartUpload(AdvancedRequest request, IDictionary<ushort, byte[]> parameters)
        {
            var path = PathParameter(parameters, 0x0009);
            if (path == null && parameters.TryGetValue(0x000D, out var item) && item.Length == 1)
                CertificatePaths.TryGetValue(item[0], out path);

            var size = Number(parameters, 0x0007, 4);
            var packets = Number(parameters, 0x0004, 4);
            var packetSize = Number(parameters, 0x0005, 2);
            var crc = Number(parameters, 0x0006, 2);
            byte code;
            if (path == null || size <= 0 || packetSize <= 0 || crc < 0 || packets != (size + packetSize - 1) / packetSize)
                code = ReturnWrongParameters;
            else if (Files.ContainsKey(path))
                code = ReturnExists;
            else if (Files.Values.Sum(x => (long)x.Length) + size > FileStoreCapacity)
                code = ReturnNoSpace;
            else
                code = ReturnOk;

            if (code != ReturnOk)
            {
                request.Reply(FileAnswerId, FileAnswer(UploadCommand, code));
                return;
            }

            _upload = new Upload { Path = path, Bytes = new byte[size], Packets = (int)packets, PacketSize = (int)packetSize, Crc = (ushort)crc, Received = new bool[packets] };
            request.Reply(FileAnswerId, FileAnswer(UploadCommand, ReturnOk, Parameter(0x0003, new[] { PacketsBeforeAck })));
        }

        [AdvancedCommand(0x002A)]
        private void FileDataPacket(AdvancedRequest request)
        {
            var upload = _upload;
            var packet = (int)AdvancedRequest.ReadBigEndian(request.Payload, 0, 4);
            if (upload == null || packet < 1 || packet > upload.Packets)
                return; // not part of an upload: dropped
            if (packet == LoseUploadPacket)
            {
                LoseUploadPacket = 0;
                return; // lost on the way
            }

            var offset = (packet - 1) * upload.PacketSize;
            var length = request.Payload.Length - 4;
            if (length == Math.Min(upload.PacketSize, upload.Bytes.Length - offset))
            {
                Buffer.BlockCopy(request.Payload, 4, upload.Bytes, offset, length);
                upload.Received[packet - 1] = true;
            }

            // a packet sent again on request is not answered; a new one is, after every PacketsBeforeAck-th and the last
            var answer = packet > upload.Highest && (packet == upload.Packets || (PacketsBeforeAck > 0 && packet % PacketsBeforeAck == 0));
            upload.Highest = Math.Max(upload.Highest, packet);
            var missing = Array.IndexOf(upload.Received, false) + 1;
            if (missing == 0)
            {
                var intact = AdvancedRequest.Crc(upload.Bytes, 0, upload.Bytes.Length) == upload.Crc;
                if (intact)
                    Files[upload.Path] = upload.Bytes;
                _upload = null;
                if (answer)
                    request.Reply(FileDataAckId, AckNack(intact ? (byte)1 : (byte)3, packet));
            }
            else if (answer)
            {
                request.Reply(FileDataAckId, missing <= packet ? AckNack(2, missing) : AckNack(0, packet));
            }
        }

        private static byte[] AckNack(byte code, int packet)
        {
            return new[] { code }.Concat(AdvancedRequest.BigEndian(packet, 4)).ToArray();
        }

        /// <summary>Parameters of a payload, by id: id (2), length (1), value.</summary>
        private static IDictionary<ushort, byte[]> ReadParameters(byte[] payload)
        {
            var parameters = new Dictionary<ushort, byte[]>();
            for (var i = 0; i < payload.Length;)
            {
                var id = (ushort)AdvancedRequest.ReadBigEndian(payload, i, 2);
                var length = payload[i + 2];
                if (i + 3 + length > payload.Length)
                    throw new ArgumentException("Parameter past the end of the payload");
                parameters[id] = payload.Skip(i + 3).Take(length).ToArray();
                i += 3 + length;
            }
            return parameters;
        }

        private static string PathParameter(IDictionary<ushort, byte[]> parameters, ushort id)
        {
            if (!parameters.TryGetValue(id, out var value) || value.Length < 1 || value[0] != value.Length - 1 || value[0] == 0)
                return null;
            return Encoding.ASCII.GetString(value, 1, value[0]);
        }

        private static long Number(IDictionary<ushort, byte[]> parameters, ushort id, int size)
        {
            return parameters.TryGetValue(id, out var value) && value.Length == size ? AdvancedRequest.ReadBigEndian(value, 0, size) : -1;
        }

        private static byte[] FileAnswer(byte answerType, byte returnCode, params byte[][] parameters)
        {
            return new[] { Parameter(0x0001, new[] { answerType }), Parameter(0x0002, new[] { returnCode }) }.Concat(parameters).SelectMany(x => x).ToArray();
        }

        private static byte[] Parameter(ushort id, byte[] value)
        {
            return AdvancedRequest.BigEndian(id, 2).Concat(new[] { (byte)value.Length }).Concat(value).ToArray();
        }

        private static byte[] Text(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }
    }
}
