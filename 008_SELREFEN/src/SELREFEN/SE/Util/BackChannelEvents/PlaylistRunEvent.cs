/*
 * Builds a "playlist-run" application event whose XML carries the playlist id and timecode as two
 * attributes added after the AppEvent base's own content.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    public class PlaylistRunEvent : AppEvent 
    {
        private string playlistId;
        private string timecode;

        /// <param name="timecode">UTC Timecode passed as string in format 'yyyy-MM-dd HH:mm:ss'</param>
        public PlaylistRunEvent(string playlistId, string timecode)
            : base("playlist-run")
        {
            this.playlistId = playlistId;
            // The timecode is kept exactly as passed; nothing here parses it or checks its format.
            this.timecode = timecode;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                base.GenerateEventInfo();
                AppendAttribute("playlistId", playlistId);
                AppendAttribute("timecode", timecode);
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, so the caller still receives EventData,
                // possibly without the appended attributes.
                Log.Error("Exception logging PlaylistRunEvent: " + e);
            }
            return EventData;
        }
    }
}
