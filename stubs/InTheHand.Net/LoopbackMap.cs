// Stands in for the 32feet.NET library (InTheHand.Net), which is not served: only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace InTheHand.Net
{
    /// <summary>
    /// Where a Bluetooth address is reached: the environment variable JALTEREX_BT_&lt;12 upper-case hex digits&gt;
    /// holds "host:port" of a loopback TCP endpoint, e.g. JALTEREX_BT_0012A1B2C3D4=127.0.0.1:5555.
    /// </summary>
    internal static class LoopbackMap
    {
        public const string Prefix = "JALTEREX_BT_";

        public static IPEndPoint Find(BluetoothAddress address) =>
            Parse(Environment.GetEnvironmentVariable(Prefix + address));

        public static IEnumerable<KeyValuePair<BluetoothAddress, IPEndPoint>> All()
        {
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                var name = (string)entry.Key;
                if (!name.StartsWith(Prefix, StringComparison.Ordinal)
                    || !BluetoothAddress.TryParse(name.Substring(Prefix.Length), out var address))
                    continue;
                var endpoint = Parse(entry.Value as string);
                if (endpoint != null)
                    yield return new KeyValuePair<BluetoothAddress, IPEndPoint>(address, endpoint);
            }
        }

        private static IPEndPoint Parse(string value)
        {
            var colon = value?.LastIndexOf(':') ?? -1;
            if (colon <= 0 || !int.TryParse(value.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port > 65535)
                return null;

            var host = value.Substring(0, colon).Trim('[', ']');
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return new IPEndPoint(IPAddress.Loopback, port);
            return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip) ? new IPEndPoint(ip, port) : null;
        }
    }
}
