// Stands in for the 32feet.NET library (InTheHand.Net), which is not served: only the members the project calls.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    /// <summary>A 48-bit Bluetooth device address; compares by value.</summary>
    public sealed class BluetoothAddress : IEquatable<BluetoothAddress>
    {
        private readonly ulong _value;

        public BluetoothAddress(ulong value)
        {
            _value = value & 0xFFFFFFFFFFFFUL;
        }

        /// <summary>Parses "XX:XX:XX:XX:XX:XX" or 12 hex digits.</summary>
        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            if (text == null)
                return false;

            var digits = text.Length == 17 ? text.Replace(":", string.Empty) : text;
            if (digits.Length != 12 || (text.Length == 17 && !IsColonForm(text)))
                return false;
            if (!ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
                return false;

            address = new BluetoothAddress(value);
            return true;
        }

        private static bool IsColonForm(string text)
        {
            for (var i = 2; i < text.Length; i += 3)
                if (text[i] != ':')
                    return false;
            return true;
        }

        public bool Equals(BluetoothAddress other) => !ReferenceEquals(other, null) && other._value == _value;

        public override bool Equals(object obj) => Equals(obj as BluetoothAddress);

        public override int GetHashCode() => _value.GetHashCode();

        public static bool operator ==(BluetoothAddress x, BluetoothAddress y) => ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y);

        public static bool operator !=(BluetoothAddress x, BluetoothAddress y) => !(x == y);

        /// <summary>The 12 upper-case hex digits, e.g. "0012A1B2C3D4".</summary>
        public override string ToString() => _value.ToString("X12", CultureInfo.InvariantCulture);
    }

    public sealed class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>The Serial Port Profile service class id.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
