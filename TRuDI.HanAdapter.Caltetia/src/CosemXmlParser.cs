/*
 * Reads a logical name out of signed CMS data whose content is XML. GetXmlFromCms unwraps the
 * signed content, decodes it as UTF-8, blanks any password text and parses the result. Both public
 * methods take the first logical_name element in the extension namespace and strip a trailing
 * ".sm". Any exception, from a missing element to malformed CMS or XML, yields an empty string
 * instead.
 */
using Org.BouncyCastle.Cms;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TRuDI.HanAdapter.Caltetia
{
    public static class CosemXmlParser
    {
        /// <summary>
        /// Get the ConsumerId from the comProfileReadOut CMS structure.
        /// </summary>
        /// <param name="data">The CMS structure</param>
        public static string GetConsumerIdFromComProfile(byte[] data)
        {
            try
            {
                var xml = GetXmlFromCms(data);
                // First throws when no element exists, which the catch turns into an empty string.
                var logicalName = xml.Descendants(XName.Get("logical_name", "urn:k461-dke-de:extension-1")).First().Value;
                if (!string.IsNullOrWhiteSpace(logicalName) && logicalName.EndsWith(".sm"))
                {
                    // For example, "abc.sm" becomes "abc"; a null or blank value skips the trim.
                    logicalName = logicalName.Substring(0, logicalName.Length - 3);
                }
                return logicalName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the logical name from the given CMS structure.
        /// </summary>
        public static string GetLogicalName(byte[] data)
        {
            try
            {
                var xml = GetXmlFromCms(data);
                var logicalName = xml.Descendants(XName.Get("logical_name", "urn:k461-dke-de:extension-1")).First().Value;
                if (!string.IsNullOrWhiteSpace(logicalName) && logicalName.EndsWith(".sm"))
                {
                    logicalName = logicalName.Substring(0, logicalName.Length - 3);
                }

                // Continuing the example, "a.b.sm" is trimmed to "a.b" and becomes "b" here. A
                // name with no dot stays whole, and so does one whose dot is at index 0.
                int dotIndex = logicalName.IndexOf('.');
                if (dotIndex > 0)
                {
                    logicalName = logicalName.Substring(dotIndex + 1);
                }
                return logicalName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static XDocument GetXmlFromCms(byte[] data)
        {
            // Throws on data that is not valid CMS signed data, and the callers' catch handles it.
            var sd = new CmsSignedDataParser(data);

            MemoryStream content = new MemoryStream();
            sd.GetSignedContent().ContentStream.CopyTo(content);
            content.Position = 0;
            string str = Encoding.UTF8.GetString(content.ToArray());

            // Blanks the password element's text before parsing, so the secret never reaches the
            // XDocument. The search for the tag's '>' starts 11 characters on, inside the name
            // "<us:password".
            int pos = str.IndexOf("<us:password");
            if (pos != -1)
            {
                int endTagPos = str.IndexOf('>', pos + 11);
                if (endTagPos != -1)
                {
                    pos = str.IndexOf("</us:password>", endTagPos);
                    if (pos != -1)
                    {
                        // Removes only the characters between the opening tag's '>' and the
                        // closing tag, so "<us:password>x</us:password>" becomes
                        // "<us:password></us:password>". Only the first password element is
                        // blanked.
                        str = str.Remove(endTagPos + 1, pos - endTagPos - 1);
                    }
                }
            }
            // Parse errors propagate to the callers, which return an empty string.
            return XDocument.Load(new StringReader(str));
        }
    }
}
