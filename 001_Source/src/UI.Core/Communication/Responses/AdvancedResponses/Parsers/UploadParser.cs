/*
 * Checks a file upload acknowledgement parameter by parameter and returns the single byte carried
 * by its third parameter, id 3. Each parameter is a 2-byte id, a 1-byte size and a value. The
 * answer type must be 1 and the return code 0, and any mismatch or nonzero code becomes a failure
 * with a readable message.
 */
using System;
using System.Text;
using Jalterex.Functional;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    internal sealed class UploadParser
    {
        private readonly AdvancedResponse _advancedResponse;
        public UploadParser(AdvancedResponse advancedResponse)
        {
            _advancedResponse = advancedResponse;
        }

        public Result<byte> GetValue()
        {
            if (_advancedResponse == null)
            {
                return Result.Fail<byte>(GetErrorMessage("Uploading response is null"));
            }

            if (!_advancedResponse.IsValid)
            {
                return Result.Fail<byte>(GetErrorMessage("Invalid uploading response"));
            }

            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();

            // Layout: 0-1 id 1, 3 answer type; 4-5 id 2, 7 return code; 8-9 id 3, 11 result byte,
            // so at least 12 bytes are read.
            int parameterIndex = 0;

            byte[] answerTypeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, answerTypeParameterBytes, 0, 2);
            Int16 answerTypeParameterId = (Int16)int16Converter.Convert(answerTypeParameterBytes);

            if (answerTypeParameterId != 0X0001)
            {
                return Result.Fail<byte>(GetErrorMessage($"Incorrect parameter received. Expected 'answer type', received (Id): {answerTypeParameterId}"));
            }

            // Skips the id and the unchecked size byte to reach offset 3.
            parameterIndex += 1 + 2;

            byte answerTypeParameterValue = _advancedResponse.Payload[parameterIndex];

            // Answer type 1 is required here, while the other parsers expect 0, 2 or 4.
            if (answerTypeParameterValue != 0X01)
            {
                return Result.Fail<byte>(GetErrorMessage($"Incorrect answer type value. Expected: 1, received: {answerTypeParameterValue}"));
            }
            parameterIndex += 1;

            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, returnCodeParameterBytes, 0, 2);
            Int16 returnCodeParameterId = (Int16)int16Converter.Convert(returnCodeParameterBytes);

            if (returnCodeParameterId != 0X0002)
            {
                return Result.Fail<byte>(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (Id): {returnCodeParameterId}"));
            }

            parameterIndex += 1 + 2;

            byte returnCodeParameterValue = _advancedResponse.Payload[parameterIndex];

            if (returnCodeParameterValue != 0x00)
            {
                // A nonzero return code is translated before the prefix is added; for example, 6
                // gives the not-enough-space text.
                return Result.Fail<byte>(GetErrorMessage(GetReturnCodeValueIfError(returnCodeParameterValue)));
            }
            parameterIndex += 1;

            byte[] numberOfFramesBeforeAckParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, numberOfFramesBeforeAckParameterBytes, 0, 2);
            Int16 numberOfFramesBeforeAckParameterId = (Int16)int16Converter.Convert(numberOfFramesBeforeAckParameterBytes);

            if (numberOfFramesBeforeAckParameterId != 0X0003)
            {
                return Result.Fail<byte>($"Incorrect parameter received. Expected 'number of frames before ACK', received (Id): {numberOfFramesBeforeAckParameterId}");
            }

            // Only one byte is returned, whatever the size byte at offset 10 says.
            parameterIndex += 1 + 2;

            return Result.Ok(_advancedResponse.Payload[parameterIndex]);
        }

        /// <summary>
        /// Byte codes are widened to Int16; 1, 2, 5 and 6 have names, and any other code, including
        /// 3 and 4, is reported with its number.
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
