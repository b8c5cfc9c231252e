/*
 * Describes a finished message as a message-complete event, adding its id, timeout flag and size
 * as attributes after the AppEvent base class has done its own GenerateEventInfo step. Any
 * exception is logged, and EventData is returned however far it got.
 */
using System;
using System.Xml;

using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    public class MessageCompleteEvent : AppEvent
    {
        private uint msgid;
        private bool timeout;
        private uint size;

        public MessageCompleteEvent(uint msgid, bool timeout, uint size)
            : base("message-complete")
        {
            this.msgid = msgid;
            this.timeout = timeout;
            this.size = size;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                // The base step runs before any attribute is appended, and each attribute goes
                // onto whatever that step prepared in EventData.
                base.GenerateEventInfo();

                AppendAttribute("msgid", Convert.ToString(msgid));
                // Convert.ToString on a bool gives "True" or "False", so the attribute carries
                // those capitalised words.
                AppendAttribute("timeout", Convert.ToString(timeout));
                AppendAttribute("size", Convert.ToString(size));
            }
            catch (Exception e)
            {
                Log.Error("Exception logging event: " + e);
            }
            return EventData;
        }
    }
}
