/*
 * Configuration-side description of a log handler that counts error messages into a named
 * performance counter; its two settable properties carry the counter name and category, and Make
 * turns them into the runtime handler.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ComponentModel;
using SELREFEN.Util.Configuration;  
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Keeps a count of error messages. Used in conjunction with a Host Monitor Watch Task.")]
    public class ErrorFloodHandler : LogHandler
    {
        private string counterName;
        [Description("The name of the performance counter being written to.")]
        public string CounterName
        {
            get { return this.counterName; }
            set { this.counterName = value; }
        }

        private string counterCategory;
        [Description("The category of the performance counter being written to.")]
        public string CounterCategory
        {
            get { return this.counterCategory; }
            set { this.counterCategory = value; }
        }

        public override Log.IHandler Make()
        {
            // Builds the runtime handler from the current name and category, then hands it to the
            // base class overload of Make.
            return (base.Make(new global::SELREFEN.Util.Logging.ErrorFloodHandler(counterName, counterCategory)));
        }
    }
}
