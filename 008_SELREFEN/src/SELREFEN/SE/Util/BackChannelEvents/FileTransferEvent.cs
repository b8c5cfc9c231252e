using System;
using System.Linq;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.BackChannelEvents
{
    /// <summary>
    /// Class for building File Transfer events.
    /// </summary>
    public class FileTransferEvent : FileEvent 
    {
        private uint id = 0;

        /// <summary>
        /// FileTransferEvent class constructor which sets initial values for FileEvent and FileTransferEvent class members.
        /// </summary>
        /// <param name="file">Path of xml file being updated</param>
        /// <param name="success">Boolean for indicating whether file update succeeded or failed.</param>
        /// <param name="id">ID of ANF writing the file transfer event. Typically determined from the ANFConfig.</param>
        public FileTransferEvent(string file, bool success, uint id)
            : base("filexfer", file, success)
        {
            this.id = id;
        }

        /// <summary>
        /// Method that generates event data. This method builds a new event XML document to include newly updated
        /// attributes of the FileTransferEvent class.
        /// </summary>
        /// <returns>XmlDocument object that includes the event's attributes</returns>
        public override XmlDocument GenerateEventInfo()
        {
            // Any exception from the base builder or the attribute append is logged and swallowed,
            // so the caller still gets EventData, possibly without the id attribute.
            try
            {
                // The base call must run first: it builds the event document that AppendAttribute
                // writes into.
                base.GenerateEventInfo();
                // The id is written as its plain decimal text, for example 42 becomes "42".
                AppendAttribute("id", Convert.ToString(id));
            }
            catch (Exception e)
            {
                Log.Error("Exception logging event: " + e);
            }
            return EventData;
        }
    }
}
