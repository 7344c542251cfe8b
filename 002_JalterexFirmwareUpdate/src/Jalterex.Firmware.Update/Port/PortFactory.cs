/*
 * Lists the machine's serial port names in a natural order and builds port objects by name or by
 * type. Names starting with COM become ComPort instances, and every other non-null name becomes a
 * BtPort. Default and the comparer are each created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Jalterex.FirmwareUpdater
{
    public sealed class PortFactory
    {
        private static PortNameComparer _comparer;
        private static PortFactory _default;

        public static PortFactory Default => _default ?? (_default = new PortFactory());

        private static PortNameComparer Comparer => _comparer ?? (_comparer = new PortNameComparer());

        public ISet<string> PortNames()
        {
            // SortedSet drops names the comparer calls equal. For example, COM3 and com3, or COM03
            // and COM3, keep just one entry.
            return new SortedSet<string>
            (
                SerialPort.GetPortNames(), Comparer
            );
        }

        public IPort Create(string name, DeviceType deviceType = DeviceType.Unknown)
        {
            switch (name)
            {
                case null:
                    throw new ArgumentNullException(nameof(name));
                default:
                    // Case-sensitive prefix test, so com5 falls through to BlueTooth.
                    if (name.StartsWith("COM"))
                        return Create(PortType.COM, name, deviceType);

                    return Create(PortType.BlueTooth, name, deviceType);
            }
        }

        public IPort Create(PortType type, string name, DeviceType deviceType = DeviceType.Unknown)
        {
            switch (type)
            {
                case PortType.COM:
                    return new ComPort(name, deviceType);
                case PortType.BlueTooth:
                    return new BtPort(name, deviceType);
                default:
                    throw new NotSupportedException($"{type} is not supported port type.");
            }
        }

        private sealed class PortNameComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (ReferenceEquals(x, y)) return 0;
                // Null names sort after every non-null name.
                if (ReferenceEquals(x, null)) return 1;
                if (ReferenceEquals(y, null)) return -1;

                x = Normalize(x);
                y = Normalize(y);
                // Numeric order applies only when both remainders parse: COM9 comes before COM10
                // because 9 < 10, although ordinally '1' < '9'. COM9 against LPT1 falls back to an
                // ordinal, case-ignoring comparison of '9' and 'LPT1'.
                if (int.TryParse(x, out var xNumber) && int.TryParse(y, out var yNumber))
                    return xNumber.CompareTo(yNumber);

                return StringComparer.OrdinalIgnoreCase.Compare(x, y);
            }

            private static string Normalize(string name)
            {
                // Strips a leading COM in any case. A bare COM becomes empty, which then fails
                // int.TryParse.
                if (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    name = name.Length > 3 ? name.Substring(3) : string.Empty;
                return name;
            }
        }
    }
}
