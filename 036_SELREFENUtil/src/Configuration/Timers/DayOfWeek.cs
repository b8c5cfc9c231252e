using System;
using System.Collections.Generic;
using SELREFEN.Util.Configuration.Timers;
using System.Xml.Serialization;

namespace SELREFEN.Util.Configuration.Timers
{
    public class DayOfWeek
    {
        /// <summary>
        /// Defaults to Sunday (enum value 0) when the parameterless constructor is used, as XML
        /// deserialization does.
        /// </summary>
        private System.DayOfWeek dow;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DayOfWeek()
        {
        }

        /// <summary>
        /// Constructs a DayOfWeek based upon System.DayOfWeek
        /// </summary>
        public DayOfWeek(System.DayOfWeek dow)
        {
            this.dow = dow;
        }

        /// <summary>
        /// Get/Set the DayOfWeek
        /// </summary>
        [XmlIgnore]
        public System.DayOfWeek Day
        {
            get { return dow; }
            set { dow = value; }
        }

        /// <summary>
        /// Get/Set the DayOfWeek as an object (required for XmlSerialization)
        /// </summary>
        public object DayAsObject
        {
            // XmlSerializer writes this member because Day is ignored. The setter casts, so the
            // value must unbox to System.DayOfWeek.
            get { return dow; }
            set { dow = (System.DayOfWeek) value; }
        }

        /// <summary>
        /// Add every day of the week
        /// </summary>
        /// <returns>Returns a list of days of the week.</returns>
        [CfgInstanceProvider("Everyday", "Add every day of the week.")]
        public static List<DayOfWeek> AddEveryday()
        {
            // Builds a new list on every call, in enum order from Sunday (0) to Saturday (6).
            return new List<DayOfWeek>() { new DayOfWeek(System.DayOfWeek.Sunday),
                                            new DayOfWeek(System.DayOfWeek.Monday),
                                            new DayOfWeek(System.DayOfWeek.Tuesday),
                                            new DayOfWeek(System.DayOfWeek.Wednesday),
                                            new DayOfWeek(System.DayOfWeek.Thursday),
                                            new DayOfWeek(System.DayOfWeek.Friday),
                                            new DayOfWeek(System.DayOfWeek.Saturday) }; 
        }
    }
}
