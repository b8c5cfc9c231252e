/*
 * Timer that fires at fixed times of day on chosen weekdays and always reschedules itself. Both
 * constructors sort the day and time lists, because GetNextFire treats the first matching entry as
 * the earliest. Schedule asks GetNextFire for the next slot after now and sets Interval to the
 * gap. It keeps that slot in currentFire so an early wake-up does not pick the same slot again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Timers {
	public class VariableIntervalTimer : AbstractTimer {

		/// <summary>
		/// Time of day ordered by hour, then minute, then second; the values are not range-checked.
		/// </summary>
		public class TimeOfDay : IComparable {

			private uint hour;
			private uint minute;
			private uint second;

			public uint Hour {
				get { return hour; }
				set { hour = value; }
			}

			public uint Minute {
				get { return minute; }
				set { minute = value; }
			}

			public uint Second {
				get { return second; }
				set { second = value; }
			}

			public TimeOfDay() { }

			public TimeOfDay(uint hour, uint min) : this(hour, min, 0) { }

			public TimeOfDay(uint hour, uint min, uint second) {
				this.Hour = hour;
				this.Minute = min;
				this.Second = second;
			}

			public TimeOfDay(DateTime dt) {
				Hour = (uint)dt.Hour;
				Minute = (uint)dt.Minute;
				Second = (uint)dt.Second;
			}

			/// <summary>
			/// Each operator is built on CompareTo, checking its result against exactly 1 or -1.
			/// </summary>
			public static bool operator >(TimeOfDay tod1, TimeOfDay tod2) {
				return 1 == tod1.CompareTo(tod2);
			}
			public static bool operator <(TimeOfDay tod1, TimeOfDay tod2) {
				return -1 == tod1.CompareTo(tod2);
			}
			public static bool operator >=(TimeOfDay tod1, TimeOfDay tod2) {
				return -1 != tod1.CompareTo(tod2);
			}
			public static bool operator <=(TimeOfDay tod1, TimeOfDay tod2) {
				return 1 != tod1.CompareTo(tod2);
			}

			public override bool Equals(object obj) {
				if(obj is TimeOfDay) {
					TimeOfDay tod;
					if((tod = (TimeOfDay)obj) != null) {
						if(Hour.CompareTo(tod.Hour) == 0) {
							if(Minute.CompareTo(tod.Minute) == 0) {
								return 0 == Second.CompareTo(tod.Second);
							}
						}
					}
				}
				return false;
			}

			public override int GetHashCode() {
				// For 1:02:03 the hash is 1*3600 + 2*60 + 3 = 3723, so equal times give equal
				// hashes.
				return Hour.GetHashCode() * 60*60 + Minute.GetHashCode() * 60 + Second.GetHashCode();
			}

			/// <summary>
			/// Any argument that is not a TimeOfDay, including null, throws InvalidCastException.
			/// </summary>
			public int CompareTo(object obj) {
				if(!(obj is TimeOfDay)) {
					throw new InvalidCastException("Not a valid TimeOfDay object.");
				}
				int value;
				TimeOfDay tod = (TimeOfDay)obj;
				if((value = Hour.CompareTo(tod.Hour)) != 0) {
					return value;
				} else if((value = Minute.CompareTo(tod.Minute)) != 0) {
					return value;
				} else {
					return Second.CompareTo(tod.Second);
				}
			}
		}

		[Obsolete("This constructor has been depreceated.")]
		public VariableIntervalTimer(List<object> SerializedDaysOfWeek, List<object> SerializedTimesOfDay) {
			Reschedulable = true;
			// Each element is cast, so an element of another type throws InvalidCastException; the
			// results are new lists, and sorting them leaves the caller's lists untouched.
			daysOfWeek = SerializedDaysOfWeek.ConvertAll<DayOfWeek>(ObjectToDayOfWeek);
			timesOfDay = SerializedTimesOfDay.ConvertAll<TimeOfDay>(ObjectToTimeOfDay);
			daysOfWeek.Sort();
			timesOfDay.Sort();
			Description = BuildDescription(daysOfWeek, timesOfDay);
		}

		public VariableIntervalTimer(List<DayOfWeek> daysOfWeek, List<TimeOfDay> timesOfDay) {
			Reschedulable = true;
			// The caller's lists are kept and sorted in place, so later changes to them alter this
			// timer's schedule.
			this.daysOfWeek = daysOfWeek;
			this.timesOfDay = timesOfDay;
			daysOfWeek.Sort();
			timesOfDay.Sort();

			Description = BuildDescription(daysOfWeek, timesOfDay);
		}

		/// <summary>
		/// With days {Monday, Thursday} and times {08:00, 17:00}, at Thursday 18:00 no time remains
		/// today and no later day remains, so the result is the Monday 08:00 four days later. Weeks
		/// run Sunday to Saturday, following DayOfWeek's numbering.
		/// </summary>
		private DateTime GetNextFire(DateTime now) {
			IEnumerable<DayOfWeek> futureDaysOfWeek;

      // Days from today through Saturday, compared by DayOfWeek's numeric order, Sunday being 0.
      futureDaysOfWeek = daysOfWeek.Where( dow => dow >= now.DayOfWeek );

			if(futureDaysOfWeek.Count() == 0) {
				// Next time we are scheduled to fire is next week.
				return MakeNextFire(now.AddDays(7), FirstDayOfWeek, FirstTimeOfDay);
			}
			// else if the day of week associated with the closest time isn't today, we know the next fire is on the chosen day of week.
			else if(futureDaysOfWeek.ElementAt(0) != now.DayOfWeek) {
				// First day of week turned out to be the next race.
				return MakeNextFire(now, futureDaysOfWeek.ElementAt(0), FirstTimeOfDay);
			} else {
				// Must be the same day.
				IEnumerable<TimeOfDay> futureTimesOfDay;
				TimeOfDay todNow = new TimeOfDay(now);
        // The comparison is strict, so a listed time equal to now to the second is skipped;
        // Schedule relies on this to step past a slot.
        futureTimesOfDay = timesOfDay.Where( tod => tod > todNow );
				if(futureTimesOfDay.Count() > 0) {
					return MakeNextFire(now, futureTimesOfDay.ElementAt(0));
				} else if(futureDaysOfWeek.Count() > 1) {
					// The second entry is the next listed day after today, taken at the day's
					// first time.
					return MakeNextFire(now, futureDaysOfWeek.ElementAt(1), FirstTimeOfDay);
				} else {
					return MakeNextFire(now.AddDays(7), FirstDayOfWeek, FirstTimeOfDay);
				}
			}
		}

        /// <summary>
        /// The slot last handed to Interval; it starts at construction time.
        /// </summary>
        DateTime currentFire = DateTime.Now;
        protected override void Schedule() {
            DateTime now = DateTime.Now;
            DateTime nextFire = GetNextFire(now);
            // If the timer wakes before its slot, say at 07:59:59.9 for 08:00, GetNextFire returns
            // that same slot again. Searching from the slot itself then yields 17:00. Equality
            // holds exactly because MakeNextFire zeroes the milliseconds.
            while ( nextFire == currentFire ) {
                Log.Debug("Variable Interval Timer woke up early. Looking for next valid time. (Expected: {0} Actual: {1} NextFire: {2})", currentFire, now, nextFire);
                nextFire = GetNextFire(nextFire);
            }
            // Measured from the real current time, not from the slot the search began at.
            TimeSpan nextInterval = nextFire - now;
			Interval = nextInterval.TotalMilliseconds;
            currentFire = nextFire;
		}

		private static DayOfWeek ObjectToDayOfWeek(object obj) {
			return (DayOfWeek)obj;
		}
		private static TimeOfDay ObjectToTimeOfDay(object obj) {
			return (TimeOfDay)obj;
		}

		private static string BuildDescription(List<DayOfWeek> DaysOfWeek, List<TimeOfDay> TimesOfDay) {
			string s = "";
			foreach(TimeOfDay tod in TimesOfDay) {
				// The position decides the joining word, so times {08:00, 12:00, 17:00} read " At
				// 08:00, 12:00 and 17:00", with a leading space.
				if(TimesOfDay.IndexOf(tod) == 0) {
					s += " At ";
				} else if(TimesOfDay.IndexOf(tod) == TimesOfDay.Count - 1) {
					s += " and ";
				} else {
					s += ", ";
				}
				// The "t" pattern is the current culture's short time; the date part only gives
				// DateTime a valid value.
				s += string.Format("{0:t}", new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day, (int)tod.Hour, (int)tod.Minute, (int)tod.Second));
			}
			foreach(DayOfWeek dow in DaysOfWeek) {
				if (DaysOfWeek.IndexOf(dow) == 0) {
					s += " on ";
				} else if (DaysOfWeek.IndexOf(dow) == DaysOfWeek.Count - 1) {
					s += " and ";
				} else {
					s += ", ";
				}
				s += dow.ToString();
			}
			return s;
		}

		protected static DateTime MakeNextFire(DateTime now, DayOfWeek dow, TimeOfDay tod) {
			// Moves the date by the day difference, which can be negative: from Thursday to Monday
			// adds -3 days.
			return MakeNextFire(now.AddDays( dow - now.DayOfWeek ), tod);
		}
		protected static DateTime MakeNextFire(DateTime date, TimeOfDay tod) {
			// Seconds come from tod, the milliseconds are zero, and the input's Kind is kept.
			return new DateTime(date.Year, date.Month, date.Day, (int)tod.Hour, (int)tod.Minute, (int)tod.Second, 0, date.Kind);
		}

		/// <summary>
		/// Compares against dt's time of day only, ignoring the date and anything below a second.
		/// </summary>
		protected static int CompareTimes(TimeOfDay tod, DateTime dt) {
			return tod.CompareTo( new TimeOfDay( dt ) );
		}

		private List<DayOfWeek> daysOfWeek;
		private List<TimeOfDay> timesOfDay;

		/// <summary>
		/// Both properties throw ArgumentOutOfRangeException when their list is empty.
		/// </summary>
		private DayOfWeek FirstDayOfWeek { get { return daysOfWeek[0]; } }
		private TimeOfDay FirstTimeOfDay { get { return timesOfDay[0]; } }
	}
}
