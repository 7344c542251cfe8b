using System;
using System.Collections.Generic;

namespace Jalterex.Firmware.Core
{
    /// <summary>A firmware container: its header fields, the XIM image and the frames it is cut into.</summary>
    public sealed class FrameContainer
    {
        /// <summary>
        /// Only the references are stored, without checks. Image is a view on the caller's array,
        /// so later changes to that array or to the lists show through.
        /// </summary>
        public FrameContainer(Version version, uint deviceId, uint specId, ArraySegment<byte> image,
            IReadOnlyList<string> devices, IReadOnlyList<string> firmwares,
            IReadOnlyDictionary<string, string> properties, IReadOnlyList<ArraySegment<byte>> frames)
        {
            Version = version;
            DeviceId = deviceId;
            SpecId = specId;
            Image = image;
            Devices = devices;
            Firmwares = firmwares;
            Properties = properties;
            Frames = frames;
        }

        public Version Version { get; }

        public uint DeviceId { get; }

        public uint SpecId { get; }

        public ArraySegment<byte> Image { get; }

        public IReadOnlyList<string> Devices { get; }

        public IReadOnlyList<string> Firmwares { get; }

        public IReadOnlyDictionary<string, string> Properties { get; }

        public IReadOnlyList<ArraySegment<byte>> Frames { get; }
    }
}
