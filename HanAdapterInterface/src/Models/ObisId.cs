/*
 * Parses an OBIS code into its six byte groups and prints it back in dotted form, so
 * "0100010800FF" prints as "1-0:1.8.0*255".
 */
using System;
using System.Globalization;
using System.Linq;

namespace TRuDI.Models
{
    /// <summary>
    /// An OBIS code, read from the dotted form "1-0:1.8.0*255" or from twelve hex digits
    /// ("0100010800FF"); ToString gives the dotted form.
    /// </summary>
    public class ObisId
    {
        private readonly byte[] groups;

        public ObisId(string code)
        {
            if (code == null)
            {
                throw new ArgumentNullException(nameof(code));
            }

            // A dotted code always has separators, so it never passes this test and goes on to the
            // split below.
            if (code.Length == 12 && code.All(Uri.IsHexDigit))
            {
                groups = Enumerable.Range(0, 6).Select(i => byte.Parse(code.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
                return;
            }

            var parts = code.Split('-', ':', '.', '*');
            // Each group must be a bare decimal from 0 to 255. NumberStyles.None rejects signs and
            // spaces, and an empty group such as in "1--0" fails.
            if (parts.Length != 6 || !parts.All(p => byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            {
                throw new FormatException($"Not an OBIS code: {code}");
            }

            groups = parts.Select(byte.Parse).ToArray();
        }

        public override string ToString()
        {
            return $"{groups[0]}-{groups[1]}:{groups[2]}.{groups[3]}.{groups[4]}*{groups[5]}";
        }
    }
}
