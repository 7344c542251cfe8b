/*
 * Holds a device's identity as immutable values: its type, IMEI, a parsed Version and the raw
 * version text it came from. Parsing keeps only a leading dotted number and falls back to 0.0 when
 * none is found.
 */
using System.Text.RegularExpressions;

namespace Jalterex.FirmwareUpdater
{
	public sealed class Device
	{
		/// <summary>
		/// Matches two to four dot-separated numeric parts at the start of the text. For
		/// "1.2.3-beta" it yields 1.2.3; "v1.2" does not match.
		/// </summary>
		private static readonly Regex Regex = new Regex(@"^(?<Version>(\d+)(\.\d+){1,3})", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// A shared placeholder with Unknown type, empty strings and version 0.0.
		/// </summary>
		public static readonly Device Empty = new Device(DeviceType.Unknown, string.Empty, new System.Version(), string.Empty);

		private Device(DeviceType type, string imei, System.Version version, string versionText)
		{
			Type = type;
			IMEI = imei;
			Version = version;
			VersionText = versionText;
		}

		public static Device Create(DeviceType type, string imei, System.Version version, string versionText)
		{
			return new Device(type, imei, version, versionText);
		}

		/// <summary>
		/// VersionText keeps the string as given, while Version holds only the parsed part; a null
		/// string throws from Regex.Match.
		/// </summary>
		public static Device Create(DeviceType type, string imei, string version)
		{
			var deviceVersion = ParseVersion(version);
			return new Device(type, imei, deviceVersion, version);
		}

		public DeviceType Type { get; }

		public string IMEI { get; }

		public System.Version Version { get; }
		public string VersionText { get; }

		/// <summary>
		/// Returns the same instance when the type is unchanged, so a caller can compare references
		/// to detect a change.
		/// </summary>
		public Device WithType(DeviceType type)
		{
			return Type == type ? this : new Device(type, IMEI, Version, VersionText);
		}

		/// <summary>
		/// A matched text that Version.TryParse still rejects, such as a part too large for an int,
		/// also gives 0.0.
		/// </summary>
		private static System.Version ParseVersion(string version)
		{
			var match = Regex.Match(version);
			if (!match.Success)
				return new System.Version();

			if (!System.Version.TryParse(match.Groups["Version"].Value, out var v))
				return new System.Version();

			return v;
		}

		/// <summary>
		/// Uses the parsed Version, so "1.2.3-beta" prints as 1.2.3.
		/// </summary>
		public override string ToString()
		{
			return $"{Type},{IMEI},{Version}";
		}
	}
}
