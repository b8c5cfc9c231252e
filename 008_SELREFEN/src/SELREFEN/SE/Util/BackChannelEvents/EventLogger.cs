using System;
using System.IO;
using System.Xml;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents {
	/// <summary>
	/// Writes each event as one XML file into EventFolder, named by time and type so that the files
	/// sort in the order the events happened. The applications set EventFolder from their config;
	/// it is "Events" under the install root until then.
	/// </summary>
	public static class EventLogger {
		private static string eventFolder;

		public static string EventFolder {
			get { return eventFolder ?? Toolbox.GetFilePath("Events"); }
			set { eventFolder = value; }
		}

		/// <summary>
		/// Never throws: a failure is only logged, so that an event never stops the caller's work.
		/// </summary>
		public static void LogEvent(IAppEvent appEvent) {
			try {
				XmlDocument doc = appEvent.GenerateEventInfo();
				string type = doc.DocumentElement.GetAttribute("type");
				Directory.CreateDirectory(EventFolder);
				string file = Path.Combine(EventFolder, string.Format("{0:yyyyMMddHHmmssfff}-{1}-{2:N}.xml", DateTime.UtcNow, type, Guid.NewGuid()));
				doc.Save(file);
				Log.Debug("event {0} written to {1}", type, file);
			} catch (Exception e) {
				Log.Error("EventLogger: could not write event {0}: {1}", appEvent.GetType().Name, e.Message);
			}
		}
	}
}
