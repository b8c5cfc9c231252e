/*
 * Sends log documents to a rotating LogFile with entry timestamps turned off, passing the rotation
 * settings straight through.
 */
using System.Xml;

namespace SELREFEN.Util.Logging
{
    public class LogFileLogHandler : AbstractLogHandler
    {
		private LogFile log;

        /// <summary>
        /// Defaults to the "log" extension, 24 rotations a day (one file per hour) and 10 rotation
        /// retries.
        /// </summary>
        public LogFileLogHandler(string baseName)
            : this(baseName, "log", 24, 10)
        {
        }

        public LogFileLogHandler(string baseName, string extension, int rotationsPerDay, int rotationMaxRetries = 10)
		{
			log = new LogFile(baseName, extension, rotationsPerDay, timestampEntry: false, maxFileRotationRetries: rotationMaxRetries);
		}

		public override void Write(XmlDocument doc)
		{
			log.Write(doc);
		}
    }
}
