/*
 * Describes the end of a bundle pre-processing script as a bundle-pre-process-end event.
 * StarBundleEvent receives the file name and version; this class adds the script name and a
 * success flag. Errors are logged, and EventData is returned anyway.
 */
using System;
using System.Xml;

using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    public class StarBundlePreProcessEndEvent : StarBundleEvent
    {
        private string scriptName;
        private bool success;

        public StarBundlePreProcessEndEvent(string fileName, string scriptName, string version, bool success)
            : base("bundle-pre-process-end", fileName, version)
        {
            this.scriptName = scriptName;
            this.success = success;
        }

        public override XmlDocument GenerateEventInfo()
        {
            try
            {
                // This first call lets StarBundleEvent contribute its own content before the two
                // attributes are added here.
                base.GenerateEventInfo();

                AppendAttribute("scriptName", scriptName);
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
