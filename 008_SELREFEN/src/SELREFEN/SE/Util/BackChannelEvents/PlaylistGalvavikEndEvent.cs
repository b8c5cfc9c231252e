/*
 * Back-channel event playlist-galvavik-end with a playlist id and a success flag. After the base
 * GenerateEventInfo runs, both are appended as attributes; failures are logged and EventData is
 * still returned.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class PlaylistGalvavikEndEvent : AppEvent {

		string playlistId;
		private bool success;

		public PlaylistGalvavikEndEvent( string playlistId, bool success) : base( "playlist-galvavik-end" ) {
			this.playlistId = playlistId;
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			try {
				base.GenerateEventInfo();

				AppendAttribute( "playlistId", playlistId );
				AppendAttribute( "success", Convert.ToString( success ) );
			} catch( Exception e ) {
				Log.Error( "Exception logging event: " + e );
			}

			return EventData;
		}
	}
}
