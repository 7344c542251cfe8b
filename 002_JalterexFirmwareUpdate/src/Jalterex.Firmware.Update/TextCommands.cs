using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
    // The text wire of the device's identity: ASCII commands ending "\r\n", answered by one line.
    //   ".ver\r\n"  / "tsm.ver\r\n"   -> "VER:<device type>:<version text>\r\n"  (e.g. "VER:FMB:03.28.07.Rev.00")
    //   ".imei\r\n" / "tsm.imei\r\n"  -> "IMEI:<15 digits>\r\n"
    // A plain device answers the first forms, a TSM the "tsm." forms.
    internal static class TextCommandParser
    {
        /// <summary>
        /// Type takes letters only and Version the rest of the line, so "VER:FMB:03.28.07.Rev.00"
        /// gives "FMB" and "03.28.07.Rev.00".
        /// </summary>
        private static readonly Regex Version = new Regex(@"VER:(?<Type>[A-Za-z]+):(?<Version>[^\r\n]+)\r\n", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 15 digits must come right before "\r\n", or the answer does not match.
        /// </summary>
        private static readonly Regex Imei = new Regex(@"IMEI:(?<Imei>\d{15})\r\n", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static async Task<(bool, DeviceType, string)> TryGetVersion(IPort port, string command, CancellationToken cancellationToken)
        {
            var match = await port.ExecuteAsync(command, Version, cancellationToken).ConfigureAwait(false);
            // A missing or non-matching answer is a failure with an empty version.
            if (match == null || !match.Success)
                return (false, DeviceType.Unknown, string.Empty);

            // The type is matched ignoring case. A type name not in DeviceType still counts as
            // success, as DeviceType.Unknown.
            if (!Enum.TryParse(match.Groups["Type"].Value, true, out DeviceType type))
                type = DeviceType.Unknown;
            return (true, type, match.Groups["Version"].Value);
        }

        public static async Task<(bool, string)> TryGetImei(IPort port, string command, CancellationToken cancellationToken)
        {
            var match = await port.ExecuteAsync(command, Imei, cancellationToken).ConfigureAwait(false);
            // A failure gives an empty string, never null.
            return match != null && match.Success ? (true, match.Groups["Imei"].Value) : (false, string.Empty);
        }
    }

    /// <summary>
    /// These four classes differ only in the command text they send.
    /// </summary>
    public static class TryGetVersionCommand
    {
        private const string Command = ".ver\r\n";

        public static Task<(bool, DeviceType, string)> TryGetVersion(IPort port, CancellationToken cancellationToken) =>
            TextCommandParser.TryGetVersion(port, Command, cancellationToken);
    }

    public static class TryGetTsmVersionCommand
    {
        private const string Command = "tsm.ver\r\n";

        public static Task<(bool, DeviceType, string)> TryGetVersion(IPort port, CancellationToken cancellationToken) =>
            TextCommandParser.TryGetVersion(port, Command, cancellationToken);
    }

    public static class TryGetImeiCommand
    {
        private const string Command = ".imei\r\n";

        public static Task<(bool, string)> TryGetImei(IPort port, CancellationToken cancellationToken) =>
            TextCommandParser.TryGetImei(port, Command, cancellationToken);
    }

    public static class TryGetTsmImeiCommand
    {
        private const string Command = "tsm.imei\r\n";

        public static Task<(bool, string)> TryGetImei(IPort port, CancellationToken cancellationToken) =>
            TextCommandParser.TryGetImei(port, Command, cancellationToken);
    }
}
