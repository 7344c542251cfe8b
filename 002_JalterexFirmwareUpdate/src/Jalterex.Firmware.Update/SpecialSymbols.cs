/*
 * Internal byte-sized constants for ASCII control characters plus the letter C (0x43), so each
 * casts directly to one byte.
 */
namespace Jalterex.FirmwareUpdater
{
    internal enum SpecialSymbols : byte
    {
        NULL = 0x00,
        SOH = 0x01,
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ACK = 0x06,
        NACK = 0x15,
        CAN = 0x18,
        SUB = 0x1A,

        C = 0x43,
    }
}
