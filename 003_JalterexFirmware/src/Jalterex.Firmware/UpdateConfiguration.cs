/*
 * Maps a Configuration XML root whose repeated Package children, with no wrapping element, fill
 * the Packages list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalterex.Firmware
{
    [XmlRoot(ElementName = "Configuration")]
    public sealed class UpdateConfiguration
    {
        public UpdateConfiguration()
        {
            // Starts empty, so a document with no Package elements gives an empty list rather than
            // null.
            Packages = new List<Package>();
        }

        [XmlElement(ElementName = "Package")]
        public List<Package> Packages { get; set; }
    }
}
