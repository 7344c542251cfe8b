/*
 * Status codes for a transmission: zero means success, and each negative value names a specific
 * failure.
 */
namespace Jalterex.Firmware
{
    public enum Transmission
    {
        Ok = 0,
        FSeek = -1,
        FRead = -2,
        InvalidHeader = -3,
        HeadPtrNull = -4,
        DevIdMismatch = -5,
        NotAllowed = -6,
        InvalidParam = -7,
        InvalidSpecId = -8
    }
}
