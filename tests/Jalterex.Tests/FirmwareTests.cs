/*
 * Checks two firmware-package pieces. The first is XML deserialisation of UpdateConfiguration,
 * where each package's Min and Max text becomes a Version. The second is the 32- and 64-bit
 * minificators, which must cut a container's image down to its own segment and pass every other
 * part through as the same objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Jalterex.Firmware;
using Jalterex.Firmware.Core;
using Xunit;

namespace Jalterex.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void UpdateConfigurationReadsPackagesAndVersions()
        {
            // Package a has all its attributes. Package b has a Min that does not parse and no Max
            // or ErrorId.
            const string xml = "<Configuration><Package Path=\"a.xim\" ErrorId=\"4\" Min=\"1.2.3\" Max=\"2.0\" /><Package Path=\"b.xim\" Min=\"x\" /></Configuration>";

            var configuration = (UpdateConfiguration)new XmlSerializer(typeof(UpdateConfiguration)).Deserialize(new StringReader(xml));

            Assert.Equal(new[] { "a.xim", "b.xim" }, configuration.Packages.Select(p => p.Path));
            Assert.Equal(4, configuration.Packages[0].ErrorId);
            Assert.Equal(new Version(1, 2, 3), configuration.Packages[0].MinVersion);
            Assert.Equal(new Version(2, 0), configuration.Packages[0].MaxVersion);
            // Both the text "x" and a missing attribute come out as version 0.0.
            Assert.Equal(new Version(0, 0), configuration.Packages[1].MinVersion);
            Assert.Equal(new Version(0, 0), configuration.Packages[1].MaxVersion);
        }

        [Theory]
        [InlineData(64)]
        [InlineData(32)]
        public void XimMinificatorKeepsHeaderAndMinifiesOnlyTheImageSegment(int bits)
        {
            // The image is the five bytes 1 to 5 at offset 2 of a larger array padded with 0xEE,
            // so the check below shows that only the segment's bytes are kept.
            var image = new ArraySegment<byte>(new byte[] { 0xEE, 0xEE, 1, 2, 3, 4, 5, 0xEE }, 2, 5);
            var frames = new List<ArraySegment<byte>> { image };
            var full = new FrameContainer(new Version(3, 28), 0x12, 7, image, new[] { "FMB920" }, new[] { "03.28.07" },
                new Dictionary<string, string> { ["k"] = "v" }, frames);

            var minified = bits == 64 ? XimMinificator64.ExtractMinifiedContainer(full) : XimMinificator32.ExtractMinifiedContainer(full);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, minified.Image.ToArray());
            Assert.Equal((full.Version, full.DeviceId, full.SpecId), (minified.Version, minified.DeviceId, minified.SpecId));
            // Assert.Same shows the minified container reuses the same collection objects rather
            // than copies.
            Assert.Same(full.Devices, minified.Devices);
            Assert.Same(full.Firmwares, minified.Firmwares);
            Assert.Same(full.Properties, minified.Properties);
            Assert.Same(full.Frames, minified.Frames);
        }
    }
}
