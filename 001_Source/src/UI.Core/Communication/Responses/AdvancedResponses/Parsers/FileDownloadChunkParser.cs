/*
 * Turns one download response into a chunk: the first four payload bytes are the 32-bit chunk id,
 * and every remaining byte up to PayloadLength is the chunk data.
 */
using System;
using System.Text;
using Jalterex.Functional;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public sealed class FileDownloadChunkParser
    {
        private readonly AdvancedResponse _response;

        public FileDownloadChunkParser(AdvancedResponse response)
        {
            _response = response;
        }

        public Result<DownloadChunk> GetValue()
        {
            if (_response == null || !_response.IsValid)
            {
                return Result.Fail<DownloadChunk>("Invalid response");
            }

            ByteToValueConverterFactory.Converter uint32Converter = ByteToValueConverterFactory.Default.Get<UInt32>();

            byte[] chunkIdBytes = new byte[4];
            Buffer.BlockCopy(_response.Payload, 0, chunkIdBytes, 0, 4);

            UInt32 chunkId = (UInt32)uint32Converter.Convert(chunkIdBytes);

            // For example, a payload length of 132 gives a chunk id from bytes 0-3 and 128 data
            // bytes copied from offset 4.
            byte[] chunckBytes = new byte[_response.PayloadLength - 4];
            Buffer.BlockCopy(_response.Payload, 4, chunckBytes, 0, chunckBytes.Length);

            return Result.Ok(new DownloadChunk(chunkId, chunckBytes));
        }
    }
}
