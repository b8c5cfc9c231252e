using System.ComponentModel;

namespace SELREFEN.Util.Configuration.Logging
{
	/// <summary>
	/// The DebugLogHandler class.
	/// </summary>
	[Description("Sends log to System.Diagnostics.Debug.  This usually shows up in Visual Studio's immediate window.  This is useful for developer debugging/testing.")]
	public class DebugLogHandler: LogHandler
	{
        /// <summary>
        /// Each call builds a new SELREFEN.Util.Logging.DebugLogHandler and passes it to the base
        /// Make overload.
        /// </summary>
        public override SELREFEN.Util.Logging.Log.IHandler Make()
		{
			return Make(new SELREFEN.Util.Logging.DebugLogHandler());
		}
	}
}
