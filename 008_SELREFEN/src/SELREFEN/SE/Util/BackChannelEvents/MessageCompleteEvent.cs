/*
 * Back-channel event named message-complete, carrying a message id, a timeout flag and a size.
 * GenerateEventInfo runs the base version, then appends each value as a string attribute; an
 * exception is logged rather than thrown, and EventData is returned either way.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class MessageCompleteEvent : AppEvent {

		private UInt32 msgid;
		private bool timeout;
		private UInt32 size;

		public MessageCompleteEvent( UInt32 msgid, bool timeout, UInt32 size) : base( "message-complete" ) {
			this.msgid = msgid;
			this.timeout = timeout;
			this.size = size;
		}

		public override XmlDocument GenerateEventInfo() {
			try {
				base.GenerateEventInfo();

				AppendAttribute( "msgid", Convert.ToString( msgid ) );
				AppendAttribute( "timeout", Convert.ToString( timeout ) );
				AppendAttribute( "size", Convert.ToString( size ) );
			} catch( Exception e ) {
				Log.Error( "Exception logging event: " + e );
			}

			return EventData;
		}
	}
}
