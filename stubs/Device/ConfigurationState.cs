// Stands in for the Jalterex tracker (the device itself): what the configurator's text commands act on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStub
{
    /// <summary>The UART boot mode status the device reports (its number goes on the wire).</summary>
    public enum UartBootStatus
    {
        Ok,
        FotaRunning,
        NoSdCard,
        AnotherPortRunning,
        NoFreeSpace
    }

    public sealed class SimCard
    {
        public string Pin { get; set; } = "0000";

        /// <summary>The card asks for its PIN at start.</summary>
        public bool PinEnabled { get; set; }

        /// <summary>Usable: its PIN entered since start, or not asked.</summary>
        public bool Ready { get; set; } = true;

        public int AttemptsLeft { get; set; } = ConfigurationState.PinAttempts;
    }

    /// <summary>Parameters, log, keyword, SIM cards, UART boot status and the device's own Bluetooth.</summary>
    public sealed class ConfigurationState
    {
        public const int PinAttempts = 3;

        /// <summary>The parameters' factory values (id, value as text).</summary>
        public static readonly IReadOnlyDictionary<int, string> Defaults = new Dictionary<int, string>
        {
            { 102, "0" },            // sleep mode
            { 138, "0" },            // DOUT2 mode
            { 303, "0" },            // TST100 lock type
            { 304, "" },             // TST100 lock MAC address
            { 305, "" },             // TST100 lock password
            { 1000, "60" },          // record period while moving, s
            { 2001, "internet" },    // APN
            { 2002, "" },            // APN user
            { 2003, "" },            // APN password
            { 2004, "fleet.example.com" }, // server domain
            { 2005, "5027" },        // server port
            { 2006, "0" },           // server protocol: 0 TCP, 1 UDP
            { 3003, "" },            // SMS login
            { 10000, "600" }         // record period while stopped, s
        };

        public ConfigurationState()
        {
            Parameters = new SortedDictionary<int, string>(Defaults.ToDictionary(x => x.Key, x => x.Value));
            Stored = new SortedDictionary<int, string>(Parameters);
        }

        public string DeviceName { get; set; } = "FMB920";

        public Version ProtocolVersion { get; set; } = new Version(1, 5);

        /// <summary>The parameters in use (set by cfg_setparam); <see cref="Stored"/> is what a reboot comes back to.</summary>
        public SortedDictionary<int, string> Parameters { get; set; }

        public SortedDictionary<int, string> Stored { get; set; }

        /// <summary>The log goes to the current session's link while on; every link starts with it off.</summary>
        public bool LogEnabled { get; set; }

        public int LogLinesWritten { get; set; }

        /// <summary>The configuration keyword, null when none.</summary>
        public string Keyword { get; set; }

        /// <summary>The current session entered (or set) the keyword.</summary>
        public bool KeywordEntered { get; set; }

        public bool Locked => Keyword != null && !KeywordEntered;

        public SimCard[] Sims { get; } =
        {
            new SimCard { Pin = "1234", PinEnabled = true, Ready = false },
            new SimCard()
        };

        /// <summary>1 or 2.</summary>
        public int ActiveSim { get; set; } = 1;

        /// <summary>Null on a device without UART boot mode (it answers without a value).</summary>
        public UartBootStatus? UartBootStatus { get; set; } = DeviceStub.UartBootStatus.Ok;

        public DateTime DiscoverableUntil { get; set; }

        public bool Discoverable => DateTime.UtcNow < DiscoverableUntil;

        public bool Scanning { get; set; }

        /// <summary>Bluetooth devices in range (address, PIN); a scan finds them.</summary>
        public Dictionary<string, string> Nearby { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "A4:C1:38:2F:11:22", "1234" },
            { "D0:03:DF:55:66:77", "0000" }
        };

        public List<string> Discovered { get; } = new List<string>();

        public List<string> Paired { get; } = new List<string>();

        /// <summary>NONE, PIN_REQUIRED, PAIRED or FAILED.</summary>
        public string PairingStatus { get; set; } = "NONE";

        public string PairingAddress { get; set; } = string.Empty;

        public int Reboots { get; set; }
    }

    public partial class DeviceState
    {
        public ConfigurationState Configuration { get; } = new ConfigurationState();
    }
}
