using System;

namespace UI.Core.Communication.Models
{
    /// <summary>What the device tells of itself in its info answer.</summary>
    public sealed class DeviceInfo
    {
        /// <summary>
        /// Stored as received, without checks; the firmware version stays text while only the
        /// protocol version is a Version that can be compared.
        /// </summary>
        public DeviceInfo(string imei, string deviceType, string deviceName, string firmwareVersion, Version protocolVersion)
        {
            Imei = imei;
            DeviceType = deviceType;
            DeviceName = deviceName;
            FirmwareVersion = firmwareVersion;
            ProtocolVersion = protocolVersion;
        }

        public string Imei { get; }

        /// <summary>The device family, e.g. "FMB".</summary>
        public string DeviceType { get; }

        /// <summary>The model, e.g. "FMB920".</summary>
        public string DeviceName { get; }

        public string FirmwareVersion { get; }

        /// <summary>The version of the advanced command protocol (for <c>UpdateProtocolVersion</c>).</summary>
        public Version ProtocolVersion { get; }
    }
}
