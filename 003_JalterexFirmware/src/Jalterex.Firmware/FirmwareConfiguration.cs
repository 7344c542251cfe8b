/*
 * Holds the settings for one firmware update: the file path and IMEI are fixed at construction,
 * while the firmware version and XIM minification flag can be changed afterwards.
 */
using System;

namespace Jalterex.Firmware
{
    public sealed class FirmwareConfiguration
    {
        public FirmwareConfiguration(string path, string imei, Version firmwareVersion, bool supportXimMinification)
        {
            FilePath = path;
            IMEI = imei;
            FirmwareVersion = firmwareVersion;
            SupportXimMinification = supportXimMinification;
        }

        public string FilePath { get; }

        public string IMEI { get; }

        public Version FirmwareVersion { get; set; }

        public bool SupportXimMinification { get; set; }
    }
}
