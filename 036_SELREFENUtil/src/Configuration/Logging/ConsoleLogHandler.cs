/*
 * Configuration entry for console logging: Make hands a new console log handler to the inherited
 * Make overload and returns the Log.IHandler it gives back.
 */
using System.ComponentModel;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Sends log messages to the console.")]
    public class ConsoleLogHandler : LogHandler
    {
        #region implemented abstract members of LogHandler

        public override SELREFEN.Util.Logging.Log.IHandler Make()
        {
            return Make(new global::SELREFEN.Util.Logging.ConsoleLogHandler());
        }

        #endregion
    }
}
