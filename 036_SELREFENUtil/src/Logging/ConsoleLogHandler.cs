/*
 * Log handler that writes each log document's root element as XML to standard output, followed by
 * a line break.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SELREFEN.Util.Logging
{
    public class ConsoleLogHandler : AbstractLogHandler
    {
        public override void Write(XmlDocument doc)
        {
            XmlTextWriter xtw = new XmlTextWriter(Console.Out);
            doc.DocumentElement.WriteTo(xtw);
            Console.WriteLine();
        }
    }
}
