using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jalterex.Functional;
using log4net;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses
{
    /// <summary>
    /// The parameter dump: <c>&lt;CFG_PARAMS&gt;:count\r</c>, then one <c>id=value\r</c> line a parameter (the value escaped
    /// as a URI data string, so the dump is printable ASCII), then the end mark 17 1C 14 00 0D, which printable text never holds.
    /// </summary>
    public static class ReadConfigurationResponse
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string Header = "<CFG_PARAMS>:";
        private const string EndMark = "\u0017\u001C\u0014\u0000\r";

        /// <summary>The parameters as id (int) and value (string); none when the dump is cut or malformed.</summary>
        public static Maybe<List<ResponseValue>> GetResponseValues(Response response)
        {
            var text = response.Text;
            var start = text.IndexOf(Header, StringComparison.Ordinal);
            var end = text.IndexOf(EndMark, StringComparison.Ordinal);
            if (start < 0 || end < start)
            {
                Log.Error("Configuration dump has no header or end mark");
                return Maybe<List<ResponseValue>>.None;
            }

            var lines = text.Substring(start + Header.Length, end - start - Header.Length).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count != lines.Length - 1)
            {
                Log.ErrorFormat("Configuration dump holds {0} lines, not as its header says", lines.Length - 1);
                return Maybe<List<ResponseValue>>.None;
            }

            var values = new List<ResponseValue>(count);
            for (int i = 1; i < lines.Length; i++)
            {
                var equals = lines[i].IndexOf('=');
                if (equals <= 0 || !int.TryParse(lines[i].Substring(0, equals), NumberStyles.None, CultureInfo.InvariantCulture, out int id))
                {
                    Log.ErrorFormat("Malformed configuration line: {0}", lines[i]);
                    return Maybe<List<ResponseValue>>.None;
                }

                values.Add(new ResponseValue(id, Uri.UnescapeDataString(lines[i].Substring(equals + 1))));
            }

            return values;
        }
    }
}
