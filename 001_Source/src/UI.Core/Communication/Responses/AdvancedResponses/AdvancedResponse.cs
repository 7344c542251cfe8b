/*
 * Parses binary answer frames and checks them against what a command expects. FromBytes checks the
 * start byte and the lengths, copies the payload and compares the trailing CRC with one computed
 * over the frame. ToAdvancedResponse runs FromBytes on a Response's bytes and turns a missing
 * frame, a refusal or an unexpected id into a failed Result. A frame with a bad CRC is still
 * returned, marked by IsValid, so callers check that flag themselves.
 */
using System;
using System.Linq;
using SerialPortWrapper;
using Jalterex.Functional;
using UI.Core.Helpers.Enums.AdvancedCommand;

namespace UI.Core.Communication.Responses.AdvancedResponses
{
    /// <summary>A binary answer frame (see <see cref="Commands.AdvancedCommands.AdvancedCommand"/> for the layout).</summary>
    public sealed class AdvancedResponse
    {
        /// <summary>
        /// Private, so instances come only from FromBytes.
        /// </summary>
        private AdvancedResponse(ResponseId responseId, byte[] payload, bool isValid)
        {
            ResponseId = responseId;
            Payload = payload;
            IsValid = isValid;
        }

        public ResponseId ResponseId { get; }

        public byte[] Payload { get; }

        public ushort PayloadLength => (ushort)Payload.Length;

        /// <summary>The frame's CRC matches its bytes.</summary>
        public bool IsValid { get; }

        /// <summary>Reads a frame; null when the bytes are not one.</summary>
        internal static AdvancedResponse FromBytes(byte[] bytes)
        {
            // A frame needs at least the header and a 2-byte CRC, and it must begin with
            // Link.FrameStart; anything else yields null.
            if (bytes == null || bytes.Length < Link.FrameHeaderSize + 2 || bytes[0] != Link.FrameStart)
            {
                return null;
            }

            // The payload length is read from offset 5, and the response id from offset 3.
            int payloadLength = EndianBitConverter.ToUInt16(bytes, 5);
            // Fewer bytes than header, payload and CRC means the frame is cut short, while extra
            // trailing bytes are ignored. For example, a payload length of 4 needs at least
            // FrameHeaderSize + 6 bytes.
            if (bytes.Length < Link.FrameHeaderSize + payloadLength + 2)
            {
                return null;
            }

            var payload = new byte[payloadLength];
            Buffer.BlockCopy(bytes, Link.FrameHeaderSize, payload, 0, payloadLength);
            ushort crc = EndianBitConverter.ToUInt16(bytes, Link.FrameHeaderSize + payloadLength);
            // The CRC covers everything from the byte after the start byte to the end of the
            // payload, so the start byte and the CRC itself are left out.
            bool isValid = crc == Crc16.ComputeChecksum(bytes, 1, Link.FrameHeaderSize - 1 + payloadLength);
            return new AdvancedResponse((ResponseId)EndianBitConverter.ToUInt16(bytes, 3), payload, isValid);
        }
    }

    public static class AdvancedResponseExtensions
    {
        /// <summary>The response as an advanced frame of one of the expected response ids.</summary>
        public static Result<AdvancedResponse> ToAdvancedResponse(this Response response, ResponseId[] expected)
        {
            // A null response passes null bytes, so it fails here instead of throwing.
            AdvancedResponse advancedResponse = AdvancedResponse.FromBytes(response?.Bytes);
            if (advancedResponse == null)
            {
                return Result.Fail<AdvancedResponse>("Response is not an advanced frame");
            }

            // A Nack fails with its reason, unless the caller listed Nack as expected; in that
            // case it is returned like any other expected id.
            if (advancedResponse.ResponseId == ResponseId.Nack && !expected.Contains(ResponseId.Nack))
            {
                return Result.Fail<AdvancedResponse>("Device refused the command: " + NackReason(advancedResponse));
            }

            // IsValid is not checked here and is left to the caller.
            if (!expected.Contains(advancedResponse.ResponseId))
            {
                return Result.Fail<AdvancedResponse>($"Unexpected response {advancedResponse.ResponseId}, expected {string.Join(",", expected)}");
            }

            return Result.Ok(advancedResponse);
        }

        /// <summary>The count that an acknowledgement of the expected id carries (its payload, big-endian, at most 4 bytes).</summary>
        public static Result<int> ToAdditionalResponsesCount(this AdvancedResponse response, ResponseId expected)
        {
            if (response == null || response.ResponseId != expected)
            {
                return Result.Fail<int>($"Expected {expected} with the count of responses");
            }

            // A wrong id and a bad CRC or empty payload fail with different messages, so the two
            // cases can be told apart.
            if (!response.IsValid || response.PayloadLength == 0)
            {
                return Result.Fail<int>($"Invalid {expected} with the count of responses");
            }

            return Result.Ok(ReadCount(response.Payload));
        }

        /// <summary>
        /// Combines up to the first four payload bytes, big-endian, and ignores any further bytes.
        /// For example, 01 02 gives 258.
        /// </summary>
        internal static int ReadCount(byte[] payload)
        {
            int count = 0;
            for (int i = 0; i < Math.Min(payload.Length, 4); i++)
            {
                // Four bytes whose first byte is 0x80 or above produce a negative int.
                count = count << 8 | payload[i];
            }

            return count;
        }

        private static string NackReason(AdvancedResponse response)
        {
            // An empty Nack payload reads as 0 and gives "unknown reason", as do codes above 3.
            switch (response.PayloadLength > 0 ? response.Payload[0] : 0)
            {
                case 1:
                    return "unknown command";
                case 2:
                    return "CRC error";
                case 3:
                    return "invalid parameters";
                default:
                    return "unknown reason";
            }
        }
    }
}
