namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>The device's answer to file data packets: 0 OK, 1 success, 2 resend <see cref="PacketNumberToResend"/>, 3 data error.</summary>
    public sealed class FileDataAckNackInfo
    {
        /// <summary>
        /// Stored as received; the packet number only means something for return code 2.
        /// </summary>
        public FileDataAckNackInfo(byte returnCode, int packetNumberToResend)
        {
            ReturnCode = returnCode;
            PacketNumberToResend = packetNumberToResend;
        }

        public byte ReturnCode { get; }

        public int PacketNumberToResend { get; }
    }
}
