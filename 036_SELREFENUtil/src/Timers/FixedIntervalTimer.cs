/*
 * Timer with one fixed wait, used once or repeatedly; Schedule hands the span over in
 * milliseconds, so 90 seconds becomes an Interval of 90000.
 */
using System;

namespace SELREFEN.Util.Timers {
	/// <summary>
	/// Keys: None
	/// </summary>
	public class FixedIntervalTimer : AbstractTimer {
		private TimeSpan interval;

		public FixedIntervalTimer(TimeSpan interval, bool repeat) {
			Reschedulable = repeat;
			this.interval = interval;
			// Gives, for example, "Every 1 second" or "After 30 seconds".
			Description = string.Format("{0} {1} second{2}", repeat ? "Every" : "After", this.interval.TotalSeconds, this.interval.TotalSeconds == 1 ? "" : "s");
		}

		protected override void Schedule() {
			Interval = interval.TotalMilliseconds;
		}
	}
}
