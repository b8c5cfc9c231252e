/*
 * Bundle event bundle-pre-process-end: the base receives the file name and version, and this class
 * appends the script name and success flag after the base GenerateEventInfo runs. Exceptions are
 * logged, not rethrown.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents {
	public class StarBundlePreProcessEndEvent : StarBundleEvent {
		
		string scriptName;
		private bool success;

		public StarBundlePreProcessEndEvent( string fileName, string scriptName, string version, bool success) : base( "bundle-pre-process-end", fileName, version ) {
			this.scriptName = scriptName;
			this.success = success;
		}

		public override XmlDocument GenerateEventInfo() {
			try {
				base.GenerateEventInfo();

				AppendAttribute( "scriptName", scriptName );
				AppendAttribute( "success", Convert.ToString( success ) );
			} catch( Exception e ) {
				Log.Error( "Exception logging event: " + e );
			}

			return EventData;
		}
	}
}
