/*
 * Filters log entries by running a regular expression over each document's full XML text.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SELREFEN.Util.Logging.Filter
{
    public class RegexLogFilter : ILogFilter
    {

        public RegexLogFilter(Regex re, bool not = false)
        {
            if (re == null)
            {
                throw new ArgumentNullException("re");
            }
            this.RE = re;
            this.Not = not;
        }

        public bool Pass(XmlDocument doc)
        {
            // Exclusive or inverts the match when Not is set: a match with Not false passes, while
            // a match with Not true is dropped.
            return this.Not ^ this.RE.IsMatch(doc.OuterXml);
        }

        public bool Not
        {
            get; set;
        }

        public Regex RE
        {
            get; set;
        }

    }
}
