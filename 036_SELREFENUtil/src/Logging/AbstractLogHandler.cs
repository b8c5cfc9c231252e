/*
 * Base for log handlers: subclasses supply Write, and WillLogEntry compares enum order (Debug
 * lowest, Error highest). The default LogLevel of Debug lets every entry pass until it is raised.
 */
using System.Xml;

namespace SELREFEN.Util.Logging
{
    public abstract class AbstractLogHandler : Log.IHandler
    {
        public abstract void Write(XmlDocument doc);

        public AbstractLogHandler()
        {
            this.LogLevel = Log.EntryType.Debug;
            this.UseForLogFailures = false;
        }

        public bool WillLogEntry(Log.EntryType level)
        {
            return (level >= LogLevel);
        }

        private Log.EntryType logLevel;
        public Log.EntryType LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        public bool UseForLogFailures { get; set; }
    }
}
