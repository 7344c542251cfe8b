// Stands in for the Jalterex tracker (the device itself): the firmware updater's identity commands.
using System;
using System.Text;

namespace DeviceStub
{
    /// <summary>
    /// ASCII commands ending "\r\n": ".ver" and ".imei" on a plain device, "tsm.ver" and "tsm.imei" on a TSM,
    /// answered by "VER:&lt;type&gt;:&lt;version&gt;\r\n" and "IMEI:&lt;15 digits&gt;\r\n".
    /// </summary>
    public partial class DeviceState
    {
        private static readonly string[] PlainCommands = { ".ver", ".imei" };
        private static readonly string[] TsmCommands = { "tsm.ver", "tsm.imei" };

        [DeviceHandler(10)]
        private int IdentityCommands(DeviceConnection connection, byte[] buffer, int count)
        {
            var commands = IsTsm ? TsmCommands : PlainCommands;
            var result = TakeLine(buffer, count, commands, out var line);
            if (result <= 0)
                return result;

            var reply = line.EndsWith(".ver", StringComparison.Ordinal) ? $"VER:{Type}:{Version}\r\n" : $"IMEI:{Imei}\r\n";
            connection.Send(Encoding.ASCII.GetBytes(reply));
            return result;
        }

        /// <summary>
        /// For line commands: when the buffer starts with one of <paramref name="commands"/> followed by "\r"
        /// (and "\n" if there), returns the bytes to consume and the command; NeedMore while the buffer is a
        /// start of one; NotMine otherwise.
        /// </summary>
        public static int TakeLine(byte[] buffer, int count, string[] commands, out string line)
        {
            line = null;
            var text = Encoding.ASCII.GetString(buffer, 0, Math.Min(count, 256));
            foreach (var command in commands)
            {
                if (text.StartsWith(command + "\r", StringComparison.Ordinal))
                {
                    line = command;
                    var length = command.Length + 1;
                    return text.Length > length && text[length] == '\n' ? length + 1 : length;
                }
                if (command.StartsWith(text, StringComparison.Ordinal))
                    return DeviceConnection.NeedMore;
            }

            return DeviceConnection.NotMine;
        }
    }
}
