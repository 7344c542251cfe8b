/*
 * Collects the chunks of a file download and, once the expected count has arrived, joins them by
 * id into one byte array that is checked against the announced size and CRC. DownloadChunk pairs
 * an id with its data. DownloadItem is built from the download acknowledgement values and fed
 * chunks through AddChunk, after which IsValid, MissingChunks and FileBytes report the outcome.
 */
using SerialPortWrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public class DownloadChunk
    {
        public uint Id { get; set; }
        public byte[] ChunckBytes { get; set; }

        public DownloadChunk(uint id, byte[] chunckBytes)
        {
            Id = id;
            ChunckBytes = chunckBytes;
        }

        /// <summary>
        /// A chunk whose data is null counts as zero bytes.
        /// </summary>
        public int Length => ChunckBytes?.Length ?? 0;
    }



    public class DownloadItem
    {
        private readonly byte[] _crcBytes;
        private byte[] _fileBytes;

        public uint ExpectedChunkCount { get; private set; }
        public ushort ChunkSize { get; private set; }
        public uint FileSize { get; private set; }
        /// <summary>
        /// Decoded from the first two of the CRC bytes given to the constructor.
        /// </summary>
        public ushort Crc => EndianBitConverter.ToUInt16(_crcBytes, 0);

        public List<DownloadChunk> Chunks { get; private set; }

        public DownloadItem(uint expectedPacketsCount, ushort chunkSize, uint fileSize, byte[] crc)
        {
            Chunks = new List<DownloadChunk>();
            ExpectedChunkCount = expectedPacketsCount;
            ChunkSize = chunkSize;
            FileSize = fileSize;
            _crcBytes = crc;
        }

        public void AddChunk(DownloadChunk chunk)
        {
            Chunks.Add(chunk);
            // The file is rebuilt as soon as the count matches, so a duplicate chunk counts toward
            // the total and can trigger assembly while some id is still absent.
            if (HaveAllChunks)
            {
                BuildFile();
            }
        }

        private void BuildFile()
        {
            int fileSize = Chunks.Sum(x => x.Length);
            _fileBytes = new byte[fileSize];
            int chunkPosition = 0;

            // Chunks may arrive in any order. Sorting by id means that, for example, ids 1, 2 and
            // 3 of 100, 100 and 40 bytes give a 240-byte file with chunk 2 at offset 100.
            foreach (DownloadChunk chunk in Chunks.OrderBy(x => x.Id))
            {
                Buffer.BlockCopy(chunk.ChunckBytes, 0, _fileBytes, chunkPosition, chunk.Length);
                chunkPosition += chunk.Length;
            }
        }

        public bool CrcValid => Crc16.ComputeChecksum(_fileBytes) == Crc;

        public byte[] FileBytes
        {
            get
            {
                // Before any chunk arrives, an empty array is returned; after chunks arrive but
                // before assembly, the field is still null.
                if (Chunks.Count == 0)
                {
                    return new byte[0];
                }

                return _fileBytes;
            }
        }

        public bool HaveAllChunks => Chunks.Count == ExpectedChunkCount;

        public List<int> MissingChunks
        {
            get
            {
                List<int> missingChunks = new List<int>();
                // When the count already matches, an empty list is returned without looking at the
                // ids.
                if (HaveAllChunks)
                {
                    return missingChunks;
                }

                // Ids are expected to run from 1 to ExpectedChunkCount; with an expected count of
                // 4 and ids 1, 2 and 4 present, the result is [3].
                for (int i = 1; i < ExpectedChunkCount + 1; i++)
                {
                    DownloadChunk chunk = Chunks.FirstOrDefault(x => x.Id == i);
                    if (chunk == null)
                    {
                        missingChunks.Add(i);
                    }
                }

                return missingChunks;
            }
        }

        /// <summary>
        /// Evaluated left to right with short-circuiting, so the CRC is computed only after the
        /// count, missing-id and length checks pass, and a file size of 0 skips it entirely.
        /// </summary>
        public bool IsValid => HaveAllChunks && MissingChunks.Count == 0 && FileBytes.Length == FileSize && (FileSize == 0 || CrcValid);
    }
}
