/*
 * Configuration-side description of a log handler that forwards an entry to one inner handler only
 * when the entry passes a filter; Make builds the filter and the inner handler and joins them in
 * the runtime FilteredLogHandler.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SELREFEN.Util.Configuration;
using SELREFEN.Util.Logging;
using System.ComponentModel;    
namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Sends log entry on to the provided log handler only if it passes the provided filter.")]
    public class FilteredLogHandler : LogHandler
    {
        /// <summary>
        /// Each XmlElement attribute lets the serializer accept one concrete handler type here,
        /// including FilteredLogHandler itself, so filters can nest.
        /// </summary>
        [Description("Log handler to pass filtered log content to.")]
        [XmlElement(typeof(SMTPLogHandler))]
        [XmlElement(typeof(FilteredLogHandler))]
        [XmlElement(typeof(ErrorFloodHandler))]
        [XmlElement(typeof(LogFileLogHandler))]
        [XmlElement(typeof(DebugLogHandler))]
        [XmlElement(typeof(ConsoleLogHandler))]
        [XmlElement(typeof(UdpSendLogHandler))]
        public LogHandler LogHandler;

        public override Log.IHandler Make()
        {
            return (base.Make(new global::SELREFEN.Util.Logging.FilteredLogHandler(Filter.Make(), LogHandler.Make())));
        }
    }
}
