/*
 * Configuration objects that describe timers, each turned into a runtime timer by Make. The
 * variable-interval form holds lists of days and times of day. The fixed-interval form holds an
 * interval and a repeat flag. Its interval is exposed both as a TimeSpan for editing and as a tick
 * count that XML serialization keeps.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;

namespace SELREFEN.Util.Configuration.Timers
{
    public abstract class Timer : ICloneable
    {
        public abstract SELREFEN.Util.Timers.AbstractTimer Make();

        #region ICloneable Members

        public virtual object Clone()
        {
            // MemberwiseClone copies fields shallowly, so a cloned VariableIntervalTimer shares
            // its day and time-of-day lists with the original.
            return MemberwiseClone();
        }

        #endregion
    }
    
    [Description("A timer that fires at specified days-of-the-week and times-of-the-day.")]
    public class VariableIntervalTimer : Timer
    {
        /// <summary>
        /// Hidden from property grids; the setter replaces the list reference itself, so a null
        /// assigned here reaches Make.
        /// </summary>
        [Browsable(false)]
        public List <DayOfWeek> DaysOfWeek
        {
            get
            {
                return _daysOfWeek;
            }
            set
            {
                _daysOfWeek = value;
            }
        }

        [Browsable(false)]
        public List <SELREFEN.Util.Timers.VariableIntervalTimer.TimeOfDay> TimesOfDay
        {
            get
            {
                return _timesOfDay;
            }
            set
            {
                _timesOfDay = value;
            }
        }

        private List <SELREFEN.Util.Timers.VariableIntervalTimer.TimeOfDay> _timesOfDay = new List <SELREFEN.Util.Timers.VariableIntervalTimer.TimeOfDay>();
        private List <DayOfWeek> _daysOfWeek = new List<DayOfWeek>();

        public override SELREFEN.Util.Timers.AbstractTimer Make()
        {
            var dows = new List<System.DayOfWeek>();
            // The configured day entries carry a Day member, and ConvertAll projects them into the
            // System.DayOfWeek list the runtime timer takes, keeping their order and any
            // duplicates.
            dows = _daysOfWeek.ConvertAll(dow => dow.Day);
            return new SELREFEN.Util.Timers.VariableIntervalTimer(dows, _timesOfDay);
        }
    }
    
    [Description ("A timer that fires on a fixed interval.")]
    public class FixedIntervalTimer : Timer
    {
        private bool _repeat = true;
        /// <summary>
        /// Defaults give a timer that fires every minute and keeps repeating.
        /// </summary>
        private TimeSpan _interval = TimeSpan.FromMinutes(1);
        
        /// <summary>
        /// XmlSerializer skips this TimeSpan property, so FrequencyTicks carries the same interval
        /// in serialized form.
        /// </summary>
        [XmlIgnore]
        [Description ("The frequency at which the timer fires.")]
        public TimeSpan Frequency
        {
            get { return _interval; }
            set { _interval = value; }
        }

        [Browsable(false)]
        [Description("The frequency (in Ticks) at which the timer fires.")]
        public long FrequencyTicks
        {
            get { return _interval.Ticks; }
            // Setting ticks replaces the whole interval, since a tick is 100 nanoseconds; for
            // example 600000000 ticks is one minute.
            set { _interval = new TimeSpan(value); }
        }

        [Description("Indicates if the timer repeats at the interval or only fires once.")]
        public bool Repeat
        {
            get { return _repeat; }
            set { _repeat = value; }
        }

        public override SELREFEN.Util.Timers.AbstractTimer Make()
        {
            return new SELREFEN.Util.Timers.FixedIntervalTimer (_interval, _repeat);
        }
    }
}
