/*
 * Lists the device families a port can report; Unknown is zero, so it is the default.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum DeviceType
    {
        Unknown,
        FM,
        AT,
        TM,
        FMB,
        TSM
    }
}
