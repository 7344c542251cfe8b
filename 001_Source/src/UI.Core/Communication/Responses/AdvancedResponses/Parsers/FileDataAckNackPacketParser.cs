/*
 * Decodes a file data ACK or NACK response into its one-byte additional info and the 32-bit id of
 * the packet it refers to. A null or invalid response fails before the payload is touched.
 */
using System;
using System.Text;
using Jalterex.Functional;
using UI.Core.Communication.Models.FileManagement;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public sealed class FileDataAckNackPacketParser
    {
        private readonly AdvancedResponse _advancedResponse;

        public FileDataAckNackPacketParser(AdvancedResponse advancedResponse)
        {
            _advancedResponse = advancedResponse;
        }

        public Result<FileDataAckNackInfo> GetValue()
        {
            if (_advancedResponse == null)
            {
                return Result.Fail<FileDataAckNackInfo>("File data ACK/NACK packet response is null");
            }

            if (!_advancedResponse.IsValid)
            {
                return Result.Fail<FileDataAckNackInfo>("File data ACK/NACK packet response is not valid");
            }

            int parameterIndex = 0;

            ByteToValueConverterFactory.Converter int32Converter = ByteToValueConverterFactory.Default.Get<int>();

            // Layout: byte 0 is the additional info and bytes 1 to 4 are the packet id, so the
            // payload needs at least 5 bytes.
            byte additionalInfo = _advancedResponse.Payload[parameterIndex];
            parameterIndex += 1;

            byte[] idOfReceivedPacketParameterBytes = new byte[4];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, idOfReceivedPacketParameterBytes, 0, 4);
            // Uses the int converter from the shared default factory, so byte order follows that
            // converter.
            int idOfReceivedPacket = (int)int32Converter.Convert(idOfReceivedPacketParameterBytes);

            return Result.Ok(new FileDataAckNackInfo(additionalInfo, idOfReceivedPacket));
        }
    }
}
