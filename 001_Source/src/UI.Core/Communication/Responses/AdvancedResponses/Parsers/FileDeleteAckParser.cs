/*
 * Checks a file delete acknowledgement: the payload must hold an answer type parameter with value
 * 0, followed by a return code parameter with value 0. Any other id or value becomes a failure
 * with a prefixed message, and success carries no data.
 */
using System;
using System.Text;
using Jalterex.Functional;
using UI.Core.Communication.Models.FileManagement;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public sealed class FileDeleteAckParser
    {
        private readonly AdvancedResponse _advancedResponse;

        public FileDeleteAckParser(AdvancedResponse advancedResponse)
        {
            _advancedResponse = advancedResponse;
        }

        public Result GetValue()
        {
            // A null response is caught here, before any payload access.
            if (_advancedResponse == null || !_advancedResponse.IsValid)
            {
                return Result.Fail<byte>(GetErrorMessage("File delete response is either null or not valid"));
            }

            ByteToValueConverterFactory.Converter int16Converter = ByteToValueConverterFactory.Default.Get<Int16>();

            int parameterIndex = 0;

            byte[] answerTypeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, answerTypeParameterBytes, 0, 2);
            Int16 answerTypeParameterId = (Int16)int16Converter.Convert(answerTypeParameterBytes);

            // Each parameter is a 2-byte id, a 1-byte size and then the value; id 1 is the answer
            // type.
            if (answerTypeParameterId != 0X0001)
            {
                return Result.Fail(GetErrorMessage($"Incorrect parameter received. Expected 'answer type', received (Id): {answerTypeParameterId}"));
            }

            // Skips the 2-byte id and the size byte, landing on offset 3 for the answer type
            // value.
            parameterIndex += 1 + 2;

            byte answerTypeParameterValue = _advancedResponse.Payload[parameterIndex];

            if (answerTypeParameterValue != 0x00)
            {
                return Result.Fail(GetErrorMessage($"Incorrect answer type value. Expected: 0, received: {answerTypeParameterValue}"));
            }
            parameterIndex += 1;

            // parameterIndex is now 4, the start of the return code parameter.
            byte[] returnCodeParameterBytes = new byte[2];
            Buffer.BlockCopy(_advancedResponse.Payload, parameterIndex, returnCodeParameterBytes, 0, 2);
            Int16 returnCodeParameterId = (Int16)int16Converter.Convert(returnCodeParameterBytes);

            if (returnCodeParameterId != 0X0002)
            {
                return Result.Fail(GetErrorMessage($"Incorrect parameter received. Expected 'return code', received (Id): {returnCodeParameterId}"));
            }

            // Lands on offset 7, the return code value; the size byte at offset 6 is not checked.
            parameterIndex += 1 + 2;

            byte returnCodeParameterValue = _advancedResponse.Payload[parameterIndex];

            if (returnCodeParameterValue != 0x00)
            {
                return Result.Fail(GetErrorMessage($"Incorrect return code value. Expected 0, received: {returnCodeParameterValue}"));
            }

            return Result.Ok();
        }

        private static string GetErrorMessage(string error)
        {
            // The error text is appended straight after the fixed sentence, with no separating
            // space.
            return $"An error occured while parsing file removal ACK.{error}";
        }
    }
}
