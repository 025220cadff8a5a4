using System.IO;
using System.Text;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter
{
    /// <summary>
    ///     A special StringWriter that allows a specific encoding set from outside
    /// </summary>
    public sealed class cExtendedStringWriter : StringWriter
    {
        /// <summary>
        /// Returned by Encoding instead of the UTF-16 default of StringWriter, so writers that emit
        /// a declaration name this encoding.
        /// </summary>
        private readonly Encoding _stringWriterEncoding;

        /// <summary>
        ///     Constructor of the cExtendedStringWriter class
        /// </summary>
        /// <param name="encoding">Desired encoding for the stringwriter</param>
        public cExtendedStringWriter(Encoding encoding)
        {
            // Stored without a null check; the text is still held as a string, so this changes
            // only what Encoding reports.
            _stringWriterEncoding = encoding;
        }

        /// <summary>
        ///     Overriden encoding object to deliver the desired encoding
        /// </summary>
        public override Encoding Encoding => _stringWriterEncoding;
    }
}
