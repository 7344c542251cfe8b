using SerialPortWrapper;
using UI.Core.Helpers.Enums.AdvancedCommand;

namespace UI.Core.Communication.Responses.AdvancedResponses
{
    public static class AckResponse
    {
        /// <summary>True for a valid acknowledgement; <paramref name="remaining"/> is the count it carries.</summary>
        public static bool TryParse(AdvancedResponse response, out int remaining)
        {
            // Set to 0 first so it is defined when the method returns false.
            remaining = 0;
            // An empty payload is refused because it carries no count.
            if (response == null || response.ResponseId != ResponseId.Ack || !response.IsValid || response.PayloadLength == 0)
            {
                return false;
            }

            remaining = AdvancedResponseExtensions.ReadCount(response.Payload);
            return true;
        }
    }

    public static class RecordsCountResponse
    {
        /// <summary>True for a valid records count: how many records the next records frame holds and their CRC.</summary>
        public static bool TryParse(AdvancedResponse response, out short count, out short crc)
        {
            // Both are 0 whenever false is returned.
            count = 0;
            crc = 0;
            if (response == null || response.ResponseId != ResponseId.RecordsCount || !response.IsValid || response.PayloadLength < 4)
            {
                return false;
            }

            // Read unsigned, then cast, so values above 32767 come back negative; bytes after the
            // fourth are ignored.
            count = (short)EndianBitConverter.ToUInt16(response.Payload, 0);
            crc = (short)EndianBitConverter.ToUInt16(response.Payload, 2);
            return true;
        }
    }
}
