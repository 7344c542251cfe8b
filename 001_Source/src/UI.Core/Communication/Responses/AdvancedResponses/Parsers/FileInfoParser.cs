/*
 * Reads a file information response into a DeviceFileInfo that holds a CRC and a 32-bit result
 * value. The payload is a chain of parameters, each a 2-byte id, a 1-byte size and a value. The
 * parser checks each id, the answer type and the return code in turn, and maps a nonzero return
 * code to a described failure.
 */
using System;
using System.Text;
using Jalterex.Functional;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public sealed class FileInfoParser
    {
        private readonly AdvancedResponse _response;
        public FileInfoParser(AdvancedResponse response)
        {
            _response = response;
        }

        public Result<DeviceFileInfo> GetValue()
        {
            if (_response == null || !_response.IsValid)
            {
                return Result.Fail<DeviceFileInfo>("Invalid response");
            }

            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();
            ByteToValueConverterFactory.Converter int32Converter = ByteToValueConverterFactory.Default.Get<int>();

            // Layout: 0-1 id 1, 3 answer type 4; 4-5 id 2, 7 return code; 8-9 id 7, 11-14 result
            // value; 15-16 id 0x0C, 18-21 CRC, so at least 22 bytes are read.
            int parameterIndex = 0;

            byte[] answerTypeParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, parameterIndex, answerTypeParameterBytes, 0, 2);
            Int16 answerTypeParameterId = (Int16)int16Converter.Convert(answerTypeParameterBytes);

            if (answerTypeParameterId != 0X0001)
            {
                return Result.Fail<DeviceFileInfo>(GetErrorMessage($"Incorrect parameter received. Expected 'answer type', received (Id): {answerTypeParameterId}"));
            }

            // Adds 2 for the id and 1 for the size byte, which is never checked.
            parameterIndex += 1 + 2;

            byte answerTypeParameterValue = _response.Payload[parameterIndex];

            // Answer type 4 sets this reply apart from those the upload (1) and download (2)
            // parsers accept.
            if (answerTypeParameterValue != 0x04)
            {
                return Result.Fail<DeviceFileInfo>(GetErrorMessage($"Incorrect answer type value. Expected: 4, received: {answerTypeParameterValue}"));
            }
            parameterIndex += 1;

            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, parameterIndex, returnCodeParameterBytes, 0, 2);
            Int16 returnCodeParameterId = (Int16)int16Converter.Convert(returnCodeParameterBytes);

            if (returnCodeParameterId != 0X0002)
            {
                return Result.Fail<DeviceFileInfo>(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (Id): {returnCodeParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte returnCodeParameterValue = _response.Payload[parameterIndex];

            if (returnCodeParameterValue != 0x00)
            {
                // The byte is widened to Int16 for the lookup; codes 1, 2, 5 and 6 have fixed
                // texts, and any other nonzero code is reported with its number.
                return Result.Fail<DeviceFileInfo>(GetErrorMessage(GetReturnCodeValueIfError(returnCodeParameterValue)));
            }
            parameterIndex += 1;

            byte[] fileInfoResultParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, parameterIndex, fileInfoResultParameterBytes, 0, 2);
            Int16 fileInfoResultParameterId = (Int16)int16Converter.Convert(fileInfoResultParameterBytes);

            // Id 7 carries the file info result, read as a 4-byte integer after the size byte.
            if (fileInfoResultParameterId != 0X0007)
            {
                return Result.Fail<DeviceFileInfo>(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (Id): {fileInfoResultParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte[] fileInfoResultParameterValueBytes = new byte[4];
            Buffer.BlockCopy(_response.Payload, parameterIndex, fileInfoResultParameterValueBytes, 0, 4);
            int fileInfoResultParameterValue = (int)int32Converter.Convert(fileInfoResultParameterValueBytes);
            
            parameterIndex += 4;

            byte[] crcParameterBytes = new byte[2];
            Buffer.BlockCopy(_response.Payload, parameterIndex, crcParameterBytes, 0, 2);
            Int16 crcParameterId = (Int16)int16Converter.Convert(crcParameterBytes);

            // Id 0x0C carries the CRC, also read as a 4-byte integer, unlike the 2-byte CRC in a
            // download acknowledgement.
            if (crcParameterId != 0X000C)
            {
                return Result.Fail<DeviceFileInfo>(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (Id): {crcParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte[] crcParameterValueBytes = new byte[4];
            Buffer.BlockCopy(_response.Payload, parameterIndex, crcParameterValueBytes, 0, 4);
            int crcValue = (int)int32Converter.Convert(crcParameterValueBytes);
            
            // The constructor takes the CRC first and the result value second.
            return Result.Ok(new DeviceFileInfo(crcValue, fileInfoResultParameterValue));
        }

        /// <summary>
        /// Code 3 has no case here and falls to the default text.
        /// </summary>
        private string GetReturnCodeValueIfError(Int16 returnCode)
        {
            switch (returnCode)
            {
                case 1:
                    return "General error. Sent if there is not enough information to describe error.";
                case 2:
                    return "File already exists. Delete old file before sending new one";
                case 5:
                    return "Wrong parameters were passed to request";
                case 6:
                    return "There is not enough space to upload file";
                default:
                    return $"Unexpected return code: {returnCode}";
            }
        }

        private static string GetErrorMessage(string error)
        {
            return $"An error occured while parsing file upload ACK. {error}";
        }
    }
}
