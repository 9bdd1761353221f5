/*
 * Lines of an XML document that take their character set from the encoding in the XML declaration.
 * After each load the declaration is searched and, if it names an encoding, CharSet is set to it,
 * which decodes the loaded lines again from their bytes.
 */
using System.IO;

namespace Expand.Net
{
    /// <summary>
    /// Represents XML collection string on Sender/Receiver emiting&amp;receiving data
    /// </summary>
    public class DataXmlCollection : DataStringCollection
    {
        //-------------
        private static void SetXmlEncoding(DataStringCollection xml)
        {
            // start and end are the first and last lines of the declaration; with no "?>" after
            // the start, end stays -1 and no header is gathered.
            int start = -1;
            int end = -1;
            for (int i = 0; i < xml.Count; i++)
            {
                string xmlLine = xml[i];
                if ((start < 0) && (xmlLine.IndexOf("<?xml") > -1))
                    start = i;
                if ((start > -1) && (end < 0) && (xmlLine.IndexOf("?>") > -1))
                {
                    end = i;
                    break;
                }
            }
            // Declaration lines are joined with spaces, so a declaration split over lines still
            // reads as one.
            string xmlHeader = string.Empty;
            if (start > -1)
                for (int i = start; i <= end; i++)
                    xmlHeader = xmlHeader + xml[i] + " ";
            string encoding = string.Empty;
            if (!StringUtils.IsEmpty(xmlHeader))
            {
                int encodePos = xmlHeader.IndexOf("encoding=");
                // The encoding must come before "?>", so an encoding= after the declaration is
                // ignored.
                if ((encodePos > -1) && (encodePos < xmlHeader.IndexOf("?>")))
                {
                    int endParamPos = xmlHeader.IndexOfAny(new char[] {' ', '?', '>'}, encodePos);
                    if (endParamPos > -1)
                    {
                        // For encoding="utf-8"?> the value ends at the '?' and is taken as "utf-8"
                        // with its quotes, then passed to ExtractQuotedString.
                        encoding = xmlHeader.Substring(encodePos + "encoding=".Length, endParamPos - encodePos - "encoding=".Length);
                        encoding = StringUtils.ExtractQuotedString(encoding, '\"');
                    }
                }
            }
            if (!StringUtils.IsEmpty(encoding))
                xml.CharSet = encoding;
        }
        //-------------
        /// <summary>
        /// Loads the data from the Stream object. Returns the byte length of the unfinished last
        /// line, 0 when the data ended with a line end
        /// </summary>
        public override int LoadFromStream(Stream stream, long count, bool addToLastString)
        {
            int result = base.LoadFromStream(stream, count, addToLastString);
            // The encoding is looked for after every load, so a declaration in a later chunk still
            // re-decodes the earlier lines.
            SetXmlEncoding(this);
            return result;
        }
    }
}
