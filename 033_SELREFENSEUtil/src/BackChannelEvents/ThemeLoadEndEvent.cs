/*
 * Describes the end of a theme load as a theme-load-end event. ThemeEvent receives the flavor;
 * this class adds the theme name and a success flag. Exceptions are logged, and EventData is
 * returned anyway.
 */
using System;
using System.Xml;

using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    public class ThemeLoadEndEvent : ThemeEvent
    {
        private string name;
        private bool success;

        public ThemeLoadEndEvent(string flavor, string name, bool success)
            : base("theme-load-end", flavor)
        {
            this.name = name;
            this.success = success;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                base.GenerateEventInfo();

                AppendAttribute("name", name);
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
