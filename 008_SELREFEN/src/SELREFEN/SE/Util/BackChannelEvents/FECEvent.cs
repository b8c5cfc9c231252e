using System;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    /// <summary>
    /// Class for building FEC events.
    /// </summary>
    public class FECEvent : FileEvent 
    {
        private bool hadLoss = false;
        private int recoveredUnits = 0;
        private int missingUnits = 0;

        /// <summary>
        /// FECEvent constructor which sets initial values for the class.
        /// </summary>
        /// <param name="file">Path of xml file being updated</param>
        /// <param name="success">Boolean for indicating whether file update succeeded or failed.</param>
        /// <param name="hadLoss">Boolean for indicating whether a particular fec package had lost packets.</param>
        /// <param name="recoveredUnits">Int that indicates the quantity of recovered packets.</param>
        /// <param name="missingUnits">Int that indicates the quantity of packets that were unable to be recovered.</param>
        public FECEvent(string file, bool success, bool hadLoss, int recoveredUnits, int missingUnits)
            : base("fec", file, success)
        {
            this.hadLoss = hadLoss;
            this.recoveredUnits = recoveredUnits;
            this.missingUnits = missingUnits;
        }

        /// <summary>
        /// Method that generates event data. This method builds a new event XML document to include newly updated
        /// attributes of the FECEvent class.
        /// </summary>
        /// <returns>XmlDocument object that includes the event's attributes</returns>
        public override XmlDocument GenerateEventInfo()
        {
            // Errors are only logged, so callers may get a document missing some FEC attributes.
            try
            {
                base.GenerateEventInfo();
                // Booleans are written as "True" or "False", and counts as decimal text, for
                // example 3 becomes "3".
                AppendAttribute("had-loss", Convert.ToString(hadLoss));
                AppendAttribute("recovered-units", Convert.ToString(recoveredUnits));
                AppendAttribute("missing-units", Convert.ToString(missingUnits));
            }
            catch (Exception e)
            {
                Log.Error("Exception logging event: " + e);
            }
            return EventData;
        }
    }
}
