/*
 * Supplies the timeouts, per link type, for two slow device operations: storing the configuration
 * and formatting the SD card. Both give Bluetooth a longer wait than the serial port.
 */
using System.Collections.Generic;
using SerialPortWrapper;

namespace UI.Core.Communication.DeviceExceptionalFeatures
{
    /// <summary>Timeouts, per link, of the operations that take a device longer than a usual answer.</summary>
    public interface IDeviceFeatures
    {
        IDictionary<LinkType, int> StoreConfigurationTimeouts();

        IDictionary<LinkType, int> FormatSdCardTimeouts();
    }

    public sealed class DeviceFeatures : IDeviceFeatures
    {
        public IDictionary<LinkType, int> StoreConfigurationTimeouts()
        {
            // Each call builds a new dictionary, so a caller can change it without affecting
            // others. Only these two link types are keys, and indexing with any other link type
            // throws KeyNotFoundException.
            return new Dictionary<LinkType, int> { { LinkType.SerialPort, 20 * 1000 }, { LinkType.Bluetooth, 40 * 1000 } };
        }

        public IDictionary<LinkType, int> FormatSdCardTimeouts()
        {
            return new Dictionary<LinkType, int> { { LinkType.SerialPort, 60 * 1000 }, { LinkType.Bluetooth, 90 * 1000 } };
        }
    }
}
