/*
 * Theme event theme-load-end: the flavor goes to the base, and the theme name and success flag are
 * appended after the base output. Errors are logged and EventData is returned regardless.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class ThemeLoadEndEvent : ThemeEvent {

		private string name;
		private bool success;

		public ThemeLoadEndEvent(string flavor, string name, bool success) : base( "theme-load-end", flavor ) {
			this.name = name;
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			try {
				base.GenerateEventInfo();

				AppendAttribute( "name", name );
				AppendAttribute( "success", Convert.ToString( success ) );
			} catch( Exception e ) {
				Log.Error( "Exception logging event: " + e );
			}

			return EventData;
		}

	}
}
