using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    /// <summary>
    /// Defines an event for a playlist application with a window 
    /// </summary>
    public abstract class PlaylistWindowEvent : AppEvent
    {
        /// <summary>
        /// The current window being displayed
        /// </summary>
        private string window;

        /// <summary>
        /// The theme
        /// </summary>
        private string theme;

        /// <summary>
        /// Inits a playlist window event
        /// </summary>
        /// 
        /// <param name="type">the event type</param>
        /// <param name="window">the window</param>
        /// <param name="theme">the theme</param>
        public PlaylistWindowEvent(string type, string window, string theme)
            :base(type)
        {
            // Both values are written as attributes on the event's root element when
            // GenerateEventInfo runs.
            this.window = window;
            this.theme = theme;
        }

        /// <summary>
        /// Gets the event data
        /// </summary>
        /// 
        /// <returns>the evnet data</returns>
        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                //base
                base.GenerateEventInfo();
                // If the base fails, the error is logged and EventData is returned in whatever
                // state it had reached.
                AppendAttribute("window", window);
                AppendAttribute("theme", theme);
            }
            catch (Exception e)
            {
                Log.Error("Exception logging event" + e);
            }
            return EventData;
        }
    }//PlaylistWindowEvent


    public class IdentityChangeEvent : AppEvent
    {
        /// <summary>
        /// The identity to change
        /// </summary>
        private string name;
        /// <summary>
        /// The old value of the element
        /// </summary>
        private string oldVal;
        /// <summary>
        /// The new value of the element
        /// </summary>
        private string newVal;

        /// <summary>
        /// Inits an identity change event
        /// </summary>
        public IdentityChangeEvent(string name, string oldVal, string newVal)
            :base("identity-change")
        {
            this.name = name;
            this.oldVal = oldVal;
            this.newVal = newVal;
        }

        /// <summary>
        /// Gets the event data
        /// </summary>
        /// 
        /// <returns>the evnet data</returns>
        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                //base
                base.GenerateEventInfo();
                
                //now for attributes
                XmlElement change = EventData.CreateElement("change");
                // The base call must run first, because it builds the EventData document that this
                // element is appended to.
                EventData.DocumentElement.AppendChild(change);
                XmlAttribute attr = EventData.CreateAttribute("name");
                attr.Value = name;
                change.Attributes.Append(attr);
                attr = EventData.CreateAttribute("old-value");
                attr.Value = oldVal;
                change.Attributes.Append(attr);
                attr = EventData.CreateAttribute("new-value");
                attr.Value = newVal;
                change.Attributes.Append(attr);
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so a caller may get a partial or empty event document.
                Log.Error("Exception logging event: " + ex);
            }
            return EventData;
        }
    }//IdentityChangeEvent


}
