/*
 * Describes one package entry read from XML attributes, and also exposes its Min and Max version
 * strings as parsed Version objects.
 */
using System;
using System.Xml.Serialization;

namespace Jalterex.Firmware
{
    [XmlRoot]
    public sealed class Package
    {
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public int ErrorId { get; set; }

        [XmlAttribute]
        public string Min { get; set; }

        [XmlAttribute]
        public string Max { get; set; }

        [XmlIgnore]
        public Version MinVersion
        {
            get
            {
                Version version;
                // Version.TryParse fails on null, empty, single-number or malformed text, so
                // Min="1.2.3" yields 1.2.3, while a missing value or "abc" yields 0.0; the string
                // is parsed again on every read.
                if (!Version.TryParse(Min, out version))
                {
                    return new Version(0, 0);
                }

                return version;
            }
        }

        [XmlIgnore]
        public Version MaxVersion
        {
            get
            {
                Version version;
                if (!Version.TryParse(Max, out version))
                {
                    return new Version(0, 0);
                }

                return version;
            }
        }
    }
}
