using System.ComponentModel;
using System.Xml.Serialization;
using SELREFEN.Util.Configuration.Logging.Filter;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    /// <summary>
    /// Configuration of one log handler. Make builds the runtime handler that it describes.
    /// </summary>
    public abstract class LogHandler
    {
        [Description("Entries below this level are not sent to the handler (Default: Debug).")]
        public Log.EntryType LogLevel { get; set; }

        [Description("Use this handler to report the failures of the other handlers.")]
        public bool UseForLogFailures { get; set; }

        [Description("Filter that a FilteredLogHandler applies.")]
        [XmlElement(typeof(RegexLogFilter))]
        [XmlElement(typeof(StringMatchLogFilter))]
        [XmlElement(typeof(CompositeLogFilter))]
        public LogFilter Filter;

        public abstract Log.IHandler Make();

        /// <summary>
        /// Gives the runtime handler the settings common to all handlers.
        /// </summary>
        protected Log.IHandler Make(Log.IHandler handler)
        {
            handler.LogLevel = LogLevel;
            handler.UseForLogFailures = UseForLogFailures;
            return handler;
        }
    }
}
