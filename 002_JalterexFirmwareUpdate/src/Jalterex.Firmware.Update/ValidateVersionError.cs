/*
 * Error codes for version validation; Timeout is zero, so it is the default value.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum ValidateVersionError
    {
        Timeout,
        NotAllowedImei,
        NotAllowedVersion,
        NotCompatible,
        WrongVersion,
        WrongDeviceId,
        WrongSpecId,
        Error
    }
}
