/*
 * Describes the outcome of a firmware update as an immutable value: a result type from a long
 * enum, plus an optional Transmission code. Callers get values only through the static factories,
 * because both constructors are private. Three factories, the not-accepted ones for version,
 * device ID and spec ID, attach a Transmission code, and every other factory leaves it null. The
 * readable text for each outcome comes from the Description attribute on the enum members.
 */
namespace Jalterex.Firmware
{
    /// <summary>
    /// Because this is a struct, default(FirmwareUpdateResult) skips the factories and gives Type
    /// Ok, since Ok is the first enum member and so has value 0, with Transmission and Message
    /// null.
    /// </summary>
    public struct FirmwareUpdateResult
    {
        public readonly FirmwareUpdateResultType Type;
        /// <summary>
        /// Null unless the result came from NotAcceptedVersion, NotAcceptedDeviceId or
        /// NotAcceptedSpecId, which pair their result type with the matching code, for example
        /// NotAcceptedDevIdMismatch with DevIdMismatch (-5).
        /// </summary>
        public readonly Transmission? Transmission;
        public readonly string Message;

        private FirmwareUpdateResult(FirmwareUpdateResultType type)
        {
            Type = type;
            Transmission = null;
            Message = null;
        }

        /// <summary>
        /// The Transmission argument is non-nullable here, so a result built through this
        /// constructor always has Transmission.HasValue true.
        /// </summary>
        private FirmwareUpdateResult(FirmwareUpdateResultType type, Transmission transmission)
        {
            Type = type;
            Transmission = transmission;
            Message = null;
        }

        #region Factory

        public static FirmwareUpdateResult Ok()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.Ok);
        }

        /// <summary>
        /// Maps to the UpdatedFailed member in the Uart group of the enum.
        /// </summary>
        public static FirmwareUpdateResult UpdateFailed()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.UpdatedFailed);
        }

        public static FirmwareUpdateResult Cancelled()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.Canceled);
        }

        public static FirmwareUpdateResult NotAcceptedUnknown()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.NotAcceptedUnknown);
        }

        public static FirmwareUpdateResult FwUpdateMustBeExtended()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.FwUpdateMustBeExtended);
        }

        public static FirmwareUpdateResult FwNotMatch()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.FwNotMatch);
        }

        public static FirmwareUpdateResult InvalidImei()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.InvalidImei);
        }

        public static FirmwareUpdateResult InvalidFw()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.InvalidFw);
        }

        /// <summary>
        /// FotaRunning, AnotherPortRunning, NoFreeSpace and NoSdCard map to the Uart-prefixed
        /// members of the enum rather than to members of the same name.
        /// </summary>
        public static FirmwareUpdateResult FotaRunning()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.UartFotaRunning);
        }

        public static FirmwareUpdateResult AnotherPortRunning()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.UartAnotherPortRunning);
        }

        public static FirmwareUpdateResult NoFreeSpace()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.UartNoFreeSpace);
        }

        public static FirmwareUpdateResult NoSdCard()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.UartNoSdCard);
        }

        /// <summary>
        /// Pairs NotAcceptedNotAllowed with Transmission.NotAllowed (-6); its description matches
        /// FwUpdateNotAllowed, but the two are distinct enum values.
        /// </summary>
        public static FirmwareUpdateResult NotAcceptedVersion()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.NotAcceptedNotAllowed, Firmware.Transmission.NotAllowed);
        }

        public static FirmwareUpdateResult NotAcceptedDeviceId()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.NotAcceptedDevIdMismatch, Firmware.Transmission.DevIdMismatch);
        }

        public static FirmwareUpdateResult NotAcceptedSpecId()
        {
            return new FirmwareUpdateResult(FirmwareUpdateResultType.NotAcceptedInvalidSpecId, Firmware.Transmission.InvalidSpecId);
        }

        #endregion
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering members
    /// changes the number of every later member; any code that relies on the numeric values would
    /// then decode them differently.
    /// </summary>
    public enum FirmwareUpdateResultType
    {
        [System.ComponentModel.Description("Firmware successfuly updated")]
        Ok,

        [System.ComponentModel.Description("Canceled")]
        Canceled,

        [System.ComponentModel.Description("Can't read/write")]
        CantReadWrite,

        [System.ComponentModel.Description("Invalid firmware")]
        InvalidFw,

        [System.ComponentModel.Description("Invalid IMEI")]
        InvalidImei,

        [System.ComponentModel.Description("Firmware do not match")]
        FwNotMatch,

        [System.ComponentModel.Description("Firmware update not allowed")]
        FwUpdateNotAllowed,

        /// <summary>
        /// The NotAccepted members from here to NotAcceptedInvalidSpecId follow the same order as
        /// the non-zero Transmission codes, FSeek (-1) through InvalidSpecId (-8).
        /// </summary>
        [System.ComponentModel.Description("FSeek")]
        NotAcceptedFseek,

        [System.ComponentModel.Description("FRead")]
        NotAcceptedFRead,

        [System.ComponentModel.Description("InvalidHeader")]
        NotAcceptedInvalidHeader,

        [System.ComponentModel.Description("HeadPtrNull")]
        NotAcceptedHeadPtrNull,

        [System.ComponentModel.Description("DevIdMismatch")]
        NotAcceptedDevIdMismatch,

        [System.ComponentModel.Description("Firmware update not allowed")]
        NotAcceptedNotAllowed,

        [System.ComponentModel.Description("InvalidParam")]
        NotAcceptedInvalidParam,

        [System.ComponentModel.Description("InvalidSpecId")]
        NotAcceptedInvalidSpecId,

        [System.ComponentModel.Description("Firmware update failed. Unknown error")]
        NotAcceptedUnknown,

        #region Uart

        [System.ComponentModel.Description("Error, FOTA running.")]
        UartFotaRunning,

        [System.ComponentModel.Description("Error, No SD card.")]
        UartNoSdCard,

        [System.ComponentModel.Description("Error, Updater already running on another port.")]
        UartAnotherPortRunning,

        [System.ComponentModel.Description("Error, Not enough space on SD card.")]
        UartNoFreeSpace,

        [System.ComponentModel.Description("Failed enter UART mode")]
        UpdatedFailedEnterUart,

        [System.ComponentModel.Description("Failed to build packets")]
        UpdatedFailedBuildPackets,

        [System.ComponentModel.Description("Failed to update")]
        UpdatedFailed,

        #endregion

        [System.ComponentModel.Description("Two stages update required")]
        TwoStages,

        [System.ComponentModel.Description("FW update must be extended")]
        FwUpdateMustBeExtended
    }
}
