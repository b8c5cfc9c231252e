/*
 * Two event types extend AppEvent and add their own data to the XML document that the base class
 * builds in EventData. Each GenerateEventInfo override calls the base method first, because it
 * fills EventData, and then adds its fields. Any exception along the way is logged and swallowed,
 * so the caller still gets EventData back, though it may be only partly filled.
 */
using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{

    /// <summary>
    /// Subclasses pass in the event type string. window and theme are written as attributes by
    /// AppendAttribute, but only after the base class has built the document.
    /// </summary>
    public abstract class PlaylistWindowEvent : AppEvent
    {
        private string window;
        private string theme;

        public PlaylistWindowEvent(string type, string window, string theme) :base(type)
        {
            this.window = window;
            this.theme = theme;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                base.GenerateEventInfo();

                AppendAttribute("window", window);
                AppendAttribute("theme", theme);
            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event" + ex);
            }
            return EventData;
        }
    }


    /// <summary>
    /// The event type is fixed, and one renamed value is reported together with its old and new
    /// text.
    /// </summary>
    public class IdentityChangeEvent : AppEvent
    {
        private string name;
        private string oldVal;
        private string newVal;

        public IdentityChangeEvent(string name, string oldVal, string newVal) : base("identity-change")
        {
            this.name = name;
            this.oldVal = oldVal;
            this.newVal = newVal;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                base.GenerateEventInfo();

                // The three values become attributes of a single change element under the root.
                // This must run after base.GenerateEventInfo has created the root, because a null
                // DocumentElement would throw here and the error would only be logged.
                XmlElement change = EventData.CreateElement("change");
                EventData.DocumentElement.AppendChild(change);

                XmlAttribute nameAttr = EventData.CreateAttribute("name");
                nameAttr.Value = name;
                change.Attributes.Append(nameAttr);

                nameAttr = EventData.CreateAttribute("old-value");
                nameAttr.Value = oldVal;
                change.Attributes.Append(nameAttr);

                nameAttr = EventData.CreateAttribute("new-value");
                nameAttr.Value = newVal;
                change.Attributes.Append(nameAttr);
            }
            catch (Exception ex)
            {
                Log.Error("Exception logging event: " + ex);
            }
            return EventData;
        }
    }
}
