using System.Collections.Generic;

namespace UI.Core.Communication.Models
{
    /// <summary>The device's answer to a Bluetooth control command, with its Bluetooth state after it.</summary>
    public sealed class BluetoothControlInfo
    {
        /// <summary>
        /// Values are stored without checks; the two lists are kept as passed, not copied, so later
        /// changes to them show through these properties.
        /// </summary>
        public BluetoothControlInfo(bool isSuccess, string error, bool isDiscoverable, bool isScanning, string pairingStatus, string pairingAddress, IList<string> discoveredDevices, IList<string> pairedDevices)
        {
            IsSuccess = isSuccess;
            Error = error;
            IsDiscoverable = isDiscoverable;
            IsScanning = isScanning;
            PairingStatus = pairingStatus;
            PairingAddress = pairingAddress;
            DiscoveredDevices = discoveredDevices;
            PairedDevices = pairedDevices;
        }

        /// <summary>
        /// When false, the state properties still hold whatever the answer carried.
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>Why the device refused the command; null on success.</summary>
        public string Error { get; }

        public bool IsDiscoverable { get; }

        public bool IsScanning { get; }

        /// <summary>NONE, PIN_REQUIRED (waiting for <c>EnterPin</c>), PAIRED or FAILED.</summary>
        public string PairingStatus { get; }

        /// <summary>The address of the last pairing, or empty.</summary>
        public string PairingAddress { get; }

        /// <summary>Addresses found by the last scan.</summary>
        public IList<string> DiscoveredDevices { get; }

        /// <summary>Addresses paired with the device.</summary>
        public IList<string> PairedDevices { get; }
    }
}
