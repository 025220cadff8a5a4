/*
 * Parses the gateway info XML into a cSmgwInfo holding the component, version and hash of the
 * root's firmwareVersion element. Every name is looked up in the Con namespace.
 */
namespace TRuDI.HanAdapter.EvteLix.XmlAdapter
{
    using System.Xml.Linq;

    /// <summary>The XML interface's gateway info, in the namespace http://vde.de/if_3d_con_V0.95.xsd.</summary>
    public class cSmgwInfo
    {
        /// <summary>
        /// Every element name is qualified with this namespace, so elements in another namespace or
        /// in none are not found.
        /// </summary>
        private static readonly XNamespace Con = "http://vde.de/if_3d_con_V0.95.xsd";

        public cFirmwareVersion firmwareVersion;

        public static cSmgwInfo GenerateSmgwInfo(string xml)
        {
            // Only the first firmwareVersion child of the root is read. If there is none, firmware
            // is null and the next steps throw a NullReferenceException.
            var firmware = XDocument.Parse(xml).Root.Element(Con + "firmwareVersion");
            // An absent component, version or hash element gives null through the string cast.
            return new cSmgwInfo
            {
                firmwareVersion = new cFirmwareVersion
                {
                    component = (string)firmware.Element(Con + "component"),
                    version = (string)firmware.Element(Con + "version"),
                    hash = (string)firmware.Element(Con + "hash"),
                }
            };
        }

        public class cFirmwareVersion
        {
            public string component;
            public string version;
            public string hash;
        }
    }
}
