using System;
using System.Timers;

using SELREFEN.Util.Timers;


namespace SELREFEN.Util.Timers
{
    /// <summary>
    /// This class provides a fire once job that fires at a specific date and time.
    /// </summary>
    public class SingleFireTimer : AbstractTimer
    {
        /// <summary>
        /// Schedules AbstractJob at the specified DateTime to start.
        /// </summary>
        /// <param name="DateTimeToRun">DateTime to call OnElapse(EventArgs.Empty)</param>
        public SingleFireTimer(DateTime DateTimeToRun) : base()
        {
            // Do not auto re-schedule
            base.Reschedulable = false;

            this.DateTimeToRun = DateTimeToRun;
            base.Description=string.Format("On {0:dddd}, {0:M/dd/yy} at {0:t}", DateTimeToRun);
        }

        /// <summary>
        /// Method used to schedule the job at the specified time.
        /// </summary>
        protected override void Schedule()
        {
            // The delay is measured from the moment of scheduling. For example, a target 90
            // seconds ahead gives an Interval of 90000 ms.
            TimeSpan span = (DateTimeToRun - DateTime.Now);
            // A time equal to now counts as already past, because a zero interval is not allowed
            // here.
            if (TimeSpan.Compare(span, TimeSpan.Zero) > 0)
            {
                // The timer waits at most int.MaxValue ms (about 24.8 days), so a later date is
                // waited for in steps of that length, and it fires only after the last one.
                base.Reschedulable = span.TotalMilliseconds > int.MaxValue;
                base.Interval = Math.Min(span.TotalMilliseconds, int.MaxValue);
            }
            else
            {
                throw new ArgumentException(string.Format("The date provided, {0}, has already passed", DateTimeToRun));
            }
        }

        protected override bool IsDue
        {
            get { return !base.Reschedulable; }
        }

        private DateTime DateTimeToRun;
    }
}
