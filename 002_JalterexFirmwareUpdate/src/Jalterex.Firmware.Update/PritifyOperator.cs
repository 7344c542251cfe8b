using System;
using System.Text;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>Dumps bytes for the log: 16 a line, offset, hex, then the printable ASCII.</summary>
    public static class PritifyOperator
    {
        public static string Pritify(byte[] array, int offset, int count)
        {
            if (array == null || count <= 0)
                return string.Empty;

            // Never reads past the array end: a 20-byte array with offset 8 and count 100 dumps 12
            // bytes.
            count = Math.Min(count, array.Length - offset);
            var builder = new StringBuilder();
            for (var line = 0; line < count; line += 16)
            {
                var length = Math.Min(16, count - line);
                // The line label counts from the start of the dump, not from offset, so the third
                // line reads "0020".
                builder.Append(line.ToString("X4")).Append(": ");
                for (var i = 0; i < 16; ++i)
                    builder.Append(i < length ? array[offset + line + i].ToString("X2") + " " : "   ");
                builder.Append(' ');
                for (var i = 0; i < length; ++i)
                {
                    var b = array[offset + line + i];
                    builder.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
                // No line break follows the last line.
                if (line + 16 < count)
                    builder.AppendLine();
            }

            return builder.ToString();
        }
    }
}
