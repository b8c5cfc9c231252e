using System.Xml;

namespace SELREFEN.Util.Logging {
	/// <summary>
	/// Fields associated with this handler:
	/// None
	/// </summary>
	public class DebugLogHandler : AbstractLogHandler {
		/// <summary>
		/// Every document is discarded, and this handler writes nothing.
		/// </summary>
		public override void Write( XmlDocument doc ) {
		}
	}

}
