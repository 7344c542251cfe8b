// Stands in for the Jalterex tracker (the device itself): the configurator's text commands.
//
// A command is an ASCII line "cfg_name[:arg,arg…]\r", each arg escaped as a URI data string. Answers are lines ended by
// "\r" ("<TAG>:key=value;…", values escaped), except the parameter dump "<CFG_PARAMS>:n\r" + n lines "id=value\r" +
// 17 1C 14 00 0D. cfg_log:1, cfg_disconnect and cfg_reboot are not answered; cfg_log:0 is answered "<LOG>:0\r" only
// when the log is already off (when it is on, the log lines just stop, so that no answer is left behind for a caller
// that does not read one, as CaptureLog). Each connection is a session: it starts with the log off and the keyword
// not entered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DeviceStub
{
    public partial class DeviceState
    {
        public const int LogPeriodMilliseconds = 100;
        private const string Prefix = "cfg_";
        private static readonly byte[] DumpEnd = { 0x17, 0x1C, 0x14, 0x00, 0x0D };

        private DeviceConnection _session;
        private int _logGeneration;
        private readonly DateTime _started = DateTime.UtcNow;

        /// <summary>The code that unlocks a forgotten keyword: FNV-1a of IMEI and keyword, 8 hex digits; null without keyword.</summary>
        public string UnlockCode()
        {
            var keyword = Configuration.Keyword;
            if (keyword == null)
                return null;

            var hash = 2166136261u;
            foreach (var c in Imei + ":" + keyword)
                hash = (hash ^ c) * 16777619u;
            return hash.ToString("X8", CultureInfo.InvariantCulture);
        }

        [DeviceHandler(20)]
        private int ConfiguratorCommands(DeviceConnection connection, byte[] buffer, int count)
        {
            var text = Encoding.ASCII.GetString(buffer, 0, count);
            if (!text.StartsWith(Prefix, StringComparison.Ordinal))
                return Prefix.StartsWith(text, StringComparison.Ordinal) ? DeviceConnection.NeedMore : DeviceConnection.NotMine;

            var end = text.IndexOf('\r');
            if (end < 0)
                return count > 65536 ? DeviceConnection.NotMine : DeviceConnection.NeedMore;

            var line = text.Substring(0, end);
            var colon = line.IndexOf(':');
            var name = colon < 0 ? line : line.Substring(0, colon);
            var body = colon < 0 ? string.Empty : line.Substring(colon + 1);
            var args = body.Split(',').Select(Uri.UnescapeDataString).ToArray();

            string answer;
            lock (Configuration)
            {
                if (!ReferenceEquals(_session, connection))
                    EndSession(connection);
                answer = Answer(connection, name, body, args);
            }

            if (answer == null)
                return DeviceConnection.NotMine;
            if (answer.Length > 0)
                connection.Send(Encoding.ASCII.GetBytes(answer));
            if (name == "cfg_reboot")
                connection.Close();
            return text.Length > end + 1 && text[end + 1] == '\n' ? end + 2 : end + 1;
        }

        private void EndSession(DeviceConnection next)
        {
            _session = next;
            Configuration.KeywordEntered = false;
            Configuration.LogEnabled = false;
        }

        /// <summary>The answer line ("" when none), or null for a command the device does not know.</summary>
        private string Answer(DeviceConnection connection, string name, string body, string[] args)
        {
            var c = Configuration;
            switch (name)
            {
                case "cfg_connect":
                    return "<CFG_CONNECT>\r";
                case "cfg_disconnect":
                    EndSession(connection);
                    return string.Empty;
                case "cfg_info":
                    return Line("<INFO>", ("IMEI", Imei), ("TYPE", Type), ("NAME", c.DeviceName), ("FW", Version), ("PROTO", c.ProtocolVersion.ToString()));
                case "cfg_log":
                    var wasEnabled = c.LogEnabled;
                    c.LogEnabled = args[0] == "1";
                    if (c.LogEnabled && !wasEnabled)
                        _ = LogLoop(connection, ++_logGeneration);
                    return c.LogEnabled || wasEnabled ? string.Empty : "<LOG>:0\r";
                case "cfg_getparams":
                    return Dump();
                case "cfg_setparam":
                    return "<SETPARAM_RESULT>:" + SetParameters(body) + "\r";
                case "cfg_save":
                    if (!c.Locked)
                        c.Stored = new SortedDictionary<int, string>(c.Parameters);
                    return c.Locked ? "<CFG_SAVE>:0\r" : "<CFG_SAVE>:1\r";
                case "cfg_default":
                    if (c.Locked)
                        return "<DEFAULT_CFG_LOCKED>\r";
                    c.Parameters = new SortedDictionary<int, string>(ConfigurationState.Defaults.ToDictionary(x => x.Key, x => x.Value));
                    return "<DEFAULT_CFG_END>\r";
                case "cfg_reboot":
                    Reboot();
                    return string.Empty;
                case "cfg_uartboot":
                    return c.UartBootStatus.HasValue ? "<UART_BOOT>:" + (int)c.UartBootStatus.Value + "\r" : "<UART_BOOT>\r";
                case "cfg_simpin":
                    return SimPin(args);
                case "cfg_kwunlockcode":
                    return c.Keyword == null ? KeywordLine("NOT_SET") : "<UNLCKCODE>:" + UnlockCode() + "\r";
                case "cfg_kwset":
                case "cfg_kwenter":
                case "cfg_kwstatus":
                case "cfg_kwremove":
                case "cfg_kwchange":
                case "cfg_kwunlock":
                    return KeywordLine(Keyword(name, args));
                case "cfg_btscan":
                case "cfg_btctrl":
                case "cfg_btpair":
                    return BluetoothLine(Bluetooth(name, args));
                default:
                    return null;
            }
        }

        private static string Line(string tag, params (string Key, string Value)[] fields)
        {
            return tag + ":" + string.Join(";", fields.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? string.Empty))) + "\r";
        }

        private static string Flag(bool value) => value ? "1" : "0";

        private string Dump()
        {
            var parameters = Configuration.Locked ? new SortedDictionary<int, string>() : Configuration.Parameters;
            var dump = new StringBuilder("<CFG_PARAMS>:" + parameters.Count + "\r");
            foreach (var parameter in parameters)
                dump.Append(parameter.Key).Append('=').Append(Uri.EscapeDataString(parameter.Value)).Append('\r');
            return dump + Encoding.ASCII.GetString(DumpEnd);
        }

        /// <summary>Takes each "id=value" of a known id; none while locked. Returns the count taken.</summary>
        private int SetParameters(string body)
        {
            if (Configuration.Locked)
                return 0;

            var taken = 0;
            foreach (var item in body.Split(';'))
            {
                var equals = item.IndexOf('=');
                if (equals > 0 && int.TryParse(item.Substring(0, equals), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    && Configuration.Parameters.ContainsKey(id))
                {
                    Configuration.Parameters[id] = Uri.UnescapeDataString(item.Substring(equals + 1));
                    taken++;
                }
            }

            return taken;
        }

        private void Reboot()
        {
            var c = Configuration;
            c.Reboots++;
            c.Parameters = new SortedDictionary<int, string>(c.Stored);
            foreach (var sim in c.Sims)
                sim.Ready = !sim.PinEnabled;
            c.Scanning = false;
            c.DiscoverableUntil = DateTime.MinValue;
            c.PairingStatus = "NONE";
            EndSession(null);
        }

        /// <summary>Writes a log line every period, half a period after the beats of the moment the log was enabled.</summary>
        private async Task LogLoop(DeviceConnection connection, int generation)
        {
            var start = DateTime.UtcNow.AddMilliseconds(LogPeriodMilliseconds / 2);
            for (var beat = 0; ; beat++)
            {
                var due = start.AddMilliseconds(beat * LogPeriodMilliseconds) - DateTime.UtcNow;
                if (due > TimeSpan.Zero)
                    await Task.Delay(due).ConfigureAwait(false);
                string line;
                lock (Configuration)
                {
                    var c = Configuration;
                    if (!c.LogEnabled || generation != _logGeneration || !ReferenceEquals(_session, connection))
                        return;
                    var sim = c.Sims[c.ActiveSim - 1];
                    line = string.Format(CultureInfo.InvariantCulture, "[LOG {0:D5}] {1} {2} up {3:F1} s, SIM{4} {5}, keyword {6}\r",
                        ++c.LogLinesWritten, Type, Imei, (DateTime.UtcNow - _started).TotalSeconds, c.ActiveSim, sim.Ready ? "ready" : "waiting for PIN",
                        c.Keyword == null ? "none" : c.Locked ? "locked" : "entered");
                }

                connection.Send(Encoding.ASCII.GetBytes(line));
            }
        }

        private static bool ValidKeyword(string keyword) => keyword.Length >= 4 && keyword.Length <= 10 && keyword.All(char.IsLetterOrDigit);

        private string Keyword(string name, string[] args)
        {
            var c = Configuration;
            var first = args[0];
            var second = args.Length > 1 ? args[1] : string.Empty;
            if (name == "cfg_kwstatus")
                return "OK";
            if (name == "cfg_kwset")
            {
                if (c.Keyword != null)
                    return "ALREADY_SET";
                if (first != second)
                    return "MISMATCH";
                if (!ValidKeyword(first))
                    return "INVALID";
                c.Keyword = first;
                c.KeywordEntered = true;
                return "OK";
            }

            if (c.Keyword == null)
                return "NOT_SET";
            switch (name)
            {
                case "cfg_kwenter":
                    c.KeywordEntered = first == c.Keyword;
                    return c.KeywordEntered ? "OK" : "WRONG";
                case "cfg_kwremove":
                    if (c.Locked)
                        return "LOCKED";
                    c.Keyword = null;
                    return "OK";
                case "cfg_kwchange":
                    if (first != c.Keyword)
                        return "WRONG";
                    if (!ValidKeyword(second))
                        return "INVALID";
                    c.Keyword = second;
                    c.KeywordEntered = true;
                    return "OK";
                default: // cfg_kwunlock
                    if (!string.Equals(first, UnlockCode(), StringComparison.OrdinalIgnoreCase))
                        return "WRONG_CODE";
                    c.Keyword = null;
                    c.KeywordEntered = false;
                    return "OK";
            }
        }

        private string KeywordLine(string result)
        {
            var c = Configuration;
            return Line("<KEYWORD>", ("RESULT", result), ("SET", Flag(c.Keyword != null)), ("LOCKED", Flag(c.Locked)));
        }

        private string SimPin(string[] args)
        {
            var c = Configuration;
            var sim = c.Sims[c.ActiveSim - 1];
            var current = args.Length > 1 ? args[1] : string.Empty;
            var next = args.Length > 2 ? args[2] : string.Empty;
            string result;
            switch (args[0])
            {
                case "4": // toggle active SIM
                    c.ActiveSim = 3 - c.ActiveSim;
                    sim = c.Sims[c.ActiveSim - 1];
                    result = "OK";
                    break;
                case "0": // enter PIN
                case "1": // change PIN
                case "2": // enable PIN
                case "3": // disable PIN
                    result = sim.AttemptsLeft == 0 ? "BLOCKED"
                        : !sim.PinEnabled && args[0] != "2" ? "PIN_DISABLED"
                        : current != sim.Pin ? "WRONG_PIN"
                        : args[0] == "1" && !(next.Length >= 4 && next.Length <= 8 && next.All(char.IsDigit)) ? "INVALID_PIN"
                        : "OK";
                    if (result == "WRONG_PIN")
                        sim.AttemptsLeft--;
                    if (result != "OK")
                        break;
                    sim.AttemptsLeft = ConfigurationState.PinAttempts;
                    sim.Ready = true;
                    if (args[0] == "1")
                        sim.Pin = next;
                    if (args[0] == "2" || args[0] == "3")
                        sim.PinEnabled = args[0] == "2";
                    break;
                default:
                    result = "UNKNOWN";
                    break;
            }

            return Line("<SIMPIN>", ("RESULT", result), ("SIM", c.ActiveSim.ToString(CultureInfo.InvariantCulture)), ("PIN", Flag(sim.PinEnabled)),
                ("READY", Flag(sim.Ready)), ("ATTEMPTS", sim.AttemptsLeft.ToString(CultureInfo.InvariantCulture)));
        }

        private string Bluetooth(string name, string[] args)
        {
            var c = Configuration;
            var argument = args.Length > 1 ? args[1] : string.Empty;
            switch (name + ":" + args[0])
            {
                case "cfg_btscan:0": // enable discoverable for argument seconds (1..255)
                    if (!int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds < 1 || seconds > 255)
                        return "INVALID";
                    c.DiscoverableUntil = DateTime.UtcNow.AddSeconds(seconds);
                    return "OK";
                case "cfg_btscan:1": // start scan: finds the devices in range
                    c.Scanning = true;
                    c.Discovered.Clear();
                    c.Discovered.AddRange(c.Nearby.Keys);
                    return "OK";
                case "cfg_btscan:2":
                    c.Scanning = false;
                    return "OK";
                case "cfg_btscan:3":
                case "cfg_btctrl:0":
                case "cfg_btctrl:1":
                case "cfg_btpair:1":
                    return "OK";
                case "cfg_btctrl:2":
                    c.Paired.Clear();
                    return "OK";
                case "cfg_btctrl:3":
                    return c.Paired.RemoveAll(x => string.Equals(x, argument, StringComparison.OrdinalIgnoreCase)) > 0 ? "OK" : "NOT_FOUND";
                case "cfg_btpair:0": // start pairing with a discovered device
                    var found = c.Discovered.FirstOrDefault(x => string.Equals(x, argument, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        return "NOT_FOUND";
                    c.PairingAddress = found;
                    c.PairingStatus = "PIN_REQUIRED";
                    return "OK";
                case "cfg_btpair:2": // the PIN of the device being paired
                    if (c.PairingStatus != "PIN_REQUIRED")
                        return "NOT_PAIRING";
                    if (!c.Nearby.TryGetValue(c.PairingAddress, out var pin) || pin != argument)
                    {
                        c.PairingStatus = "FAILED";
                        return "WRONG_PIN";
                    }

                    c.PairingStatus = "PAIRED";
                    if (!c.Paired.Contains(c.PairingAddress, StringComparer.OrdinalIgnoreCase))
                        c.Paired.Add(c.PairingAddress);
                    return "OK";
                default:
                    return "UNKNOWN";
            }
        }

        private string BluetoothLine(string result)
        {
            var c = Configuration;
            var line = Line("<BT>", ("RESULT", result), ("DISCOVERABLE", Flag(c.Discoverable)), ("SCAN", Flag(c.Scanning)), ("PAIRING", c.PairingStatus),
                ("PAIRADDR", c.PairingAddress));
            return line.TrimEnd('\r') + ";DISCOVERED=" + List(c.Discovered) + ";PAIRED=" + List(c.Paired) + "\r";
        }

        /// <summary>A list value: its items escaped, joined by ','.</summary>
        private static string List(IEnumerable<string> items) => string.Join(",", items.Select(Uri.EscapeDataString));
    }
}
