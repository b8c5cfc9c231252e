/*
 * Describes the end of a playlist run as a playlist-galvavik-end event, adding the playlist id and
 * a success flag after the AppEvent base step. Exceptions are logged rather than thrown.
 */
using System;
using System.Xml;

using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    public class PlaylistGalvavikEndEvent : AppEvent
    {
        private string playlistId;
        private bool success;

        public PlaylistGalvavikEndEvent(string playlistId, bool success)
            : base("playlist-galvavik-end")
        {
            this.playlistId = playlistId;
            this.success = success;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                base.GenerateEventInfo();

                // The id is appended exactly as passed in, with no conversion.
                AppendAttribute("playlistId", playlistId);
                // The flag becomes "True" or "False".
                AppendAttribute("success", Convert.ToString(success));

            }
            catch (Exception e)
            {
                Log.Error("Exception logging event: " + e);
            }
            return EventData;
        }
    }

}
