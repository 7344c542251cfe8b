/*
 * Outcome codes for UART boot mode: Ok plus four error cases.
 */
namespace Jalterex.Firmware
{
    public enum UartBootModeStatusType
    {
        Ok,
        FotaRunning,
        NoSdCard,
        AnotherPortRunning,
        NoFreeSpace
    }
}
