/*
 * Contract for events that render their details as an XML document.
 */
using System.Xml;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public interface IAppEvent {
		XmlDocument GenerateEventInfo();
	}
}
