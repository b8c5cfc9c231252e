/*
 * Builds a snapshot dictionary that maps named time periods, relative to the local clock at the
 * moment of the call, to formatted date or date-hour strings. BuildDataViewTimes reads
 * DateTime.Now once, truncates it to local midnight and hands that midnight and the current hour
 * to a chain of loaders. Each loader writes one contiguous block of the private TimePeriods enum,
 * using the member name as key and its integer position as the starting offset. Together the
 * blocks cover every TimePeriods member exactly once, 164 entries, so the hard-coded offsets must
 * stay in step with the enum order. The public nested enums expose subsets of those periods with
 * the same underlying values.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util
{
    /// <summary>
    /// Holds no state: every call recomputes from the current time, so two calls on either side of
    /// an hour or midnight return different values.
    /// </summary>
    public class DataViewTimes
    {
        #region Enums (4)

        /// <summary>
        /// Day-level periods from yesterday to nine days ahead, plus the dates of each weekday
        /// within the seven days from today and a week later; values are yyyyMMdd strings.
        /// </summary>
        public enum DayPart0
        {
            DayMinusOne = (int)TimePeriods.DayMinusOne,
            DayPlusZero = (int)TimePeriods.DayPlusZero,
            DayPlusOne = (int)TimePeriods.DayPlusOne,
            DayPlusTwo = (int)TimePeriods.DayPlusTwo,
            DayPlusThree = (int)TimePeriods.DayPlusThree,
            DayPlusFour = (int)TimePeriods.DayPlusFour,
            DayPlusFive = (int)TimePeriods.DayPlusFive,
            DayPlusSix = (int)TimePeriods.DayPlusSix,
            DayPlusSeven = (int)TimePeriods.DayPlusSeven,
            DayPlusEight = (int)TimePeriods.DayPlusEight,
            DayPlusNine = (int)TimePeriods.DayPlusNine,
            FirstSunday = (int)TimePeriods.FirstSunday,
            FirstMonday = (int)TimePeriods.FirstMonday,
            FirstTuesday = (int)TimePeriods.FirstTuesday,
            FirstWednesday = (int)TimePeriods.FirstWednesday,
            FirstThursday = (int)TimePeriods.FirstThursday,
            FirstFriday = (int)TimePeriods.FirstFriday,
            FirstSaturday = (int)TimePeriods.FirstSaturday,
            SecondSunday = (int)TimePeriods.SecondSunday,
            SecondMonday = (int)TimePeriods.SecondMonday,
            SecondTuesday = (int)TimePeriods.SecondTuesday,
            SecondWednesday = (int)TimePeriods.SecondWednesday,
            SecondThursday = (int)TimePeriods.SecondThursday,
            SecondFriday = (int)TimePeriods.SecondFriday,
            SecondSaturday = (int)TimePeriods.SecondSaturday
        }

        /// <summary>
        /// Same members and values as DayPart0, kept as a separate type.
        /// </summary>
        public enum DayPart1
        {
            DayMinusOne = (int)TimePeriods.DayMinusOne,
            DayPlusZero = (int)TimePeriods.DayPlusZero,
            DayPlusOne = (int)TimePeriods.DayPlusOne,
            DayPlusTwo = (int)TimePeriods.DayPlusTwo,
            DayPlusThree = (int)TimePeriods.DayPlusThree,
            DayPlusFour = (int)TimePeriods.DayPlusFour,
            DayPlusFive = (int)TimePeriods.DayPlusFive,
            DayPlusSix = (int)TimePeriods.DayPlusSix,
            DayPlusSeven = (int)TimePeriods.DayPlusSeven,
            DayPlusEight = (int)TimePeriods.DayPlusEight,
            DayPlusNine = (int)TimePeriods.DayPlusNine,
            FirstSunday = (int)TimePeriods.FirstSunday,
            FirstMonday = (int)TimePeriods.FirstMonday,
            FirstTuesday = (int)TimePeriods.FirstTuesday,
            FirstWednesday = (int)TimePeriods.FirstWednesday,
            FirstThursday = (int)TimePeriods.FirstThursday,
            FirstFriday = (int)TimePeriods.FirstFriday,
            FirstSaturday = (int)TimePeriods.FirstSaturday,
            SecondSunday = (int)TimePeriods.SecondSunday,
            SecondMonday = (int)TimePeriods.SecondMonday,
            SecondTuesday = (int)TimePeriods.SecondTuesday,
            SecondWednesday = (int)TimePeriods.SecondWednesday,
            SecondThursday = (int)TimePeriods.SecondThursday,
            SecondFriday = (int)TimePeriods.SecondFriday,
            SecondSaturday = (int)TimePeriods.SecondSaturday
        }

        /// <summary>
        /// Only today and tomorrow from the day-level periods.
        /// </summary>
        public enum DayPart2
        {
            DayPlusZero = (int)TimePeriods.DayPlusZero,
            DayPlusOne = (int)TimePeriods.DayPlusOne,
        }

        /// <summary>
        /// Only yesterday and today from the day-level periods.
        /// </summary>
        public enum DayPart3
        {
            DayMinusOne = (int)TimePeriods.DayMinusOne,
            DayPlusZero = (int)TimePeriods.DayPlusZero
        }

        /// <summary>
        /// Hour-level periods: the 48 hours starting with the current one, and the first and second
        /// upcoming occurrence of each clock hour; values use the yyyyMMdd-HH0000 form.
        /// </summary>
        public enum DateTimePart0
        {
            HourPlusZero = (int)TimePeriods.HourPlusZero,
            HourPlusOne = (int)TimePeriods.HourPlusOne,
            HourPlusTwo = (int)TimePeriods.HourPlusTwo,
            HourPlusThree = (int)TimePeriods.HourPlusThree,
            HourPlusFour = (int)TimePeriods.HourPlusFour,
            HourPlusFive = (int)TimePeriods.HourPlusFive,
            HourPlusSix = (int)TimePeriods.HourPlusSix,
            HourPlusSeven = (int)TimePeriods.HourPlusSeven,
            HourPlusEight = (int)TimePeriods.HourPlusEight,
            HourPlusNine = (int)TimePeriods.HourPlusNine,
            HourPlusTen = (int)TimePeriods.HourPlusTen,
            HourPlusEleven = (int)TimePeriods.HourPlusEleven,
            HourPlusTwelve = (int)TimePeriods.HourPlusTwelve,
            HourPlusThirteen = (int)TimePeriods.HourPlusThirteen,
            HourPlusFourteen = (int)TimePeriods.HourPlusFourteen,
            HourPlusFifteen = (int)TimePeriods.HourPlusFifteen,
            HourPlusSixteen = (int)TimePeriods.HourPlusSixteen,
            HourPlusSeventeen = (int)TimePeriods.HourPlusSeventeen,
            HourPlusEightteen = (int)TimePeriods.HourPlusEightteen,
            HourPlusNineteen = (int)TimePeriods.HourPlusNineteen,
            HourPlusTwenty = (int)TimePeriods.HourPlusTwenty,
            HourPlusTwentyOne = (int)TimePeriods.HourPlusTwentyOne,
            HourPlusTwentyTwo = (int)TimePeriods.HourPlusTwentyTwo,
            HourPlusTwentyThree = (int)TimePeriods.HourPlusTwentyThree,
            HourPlusTwentyFour = (int)TimePeriods.HourPlusTwentyFour,
            HourPlusTwentyFive = (int)TimePeriods.HourPlusTwentyFive,
            HourPlusTwentySix = (int)TimePeriods.HourPlusTwentySix,
            HourPlusTwentySeven = (int)TimePeriods.HourPlusTwentySeven,
            HourPlusTwentyEight = (int)TimePeriods.HourPlusTwentyEight,
            HourPlusTwentyNine = (int)TimePeriods.HourPlusTwentyNine,
            HourPlusThirty = (int)TimePeriods.HourPlusThirty,
            HourPlusThirtyOne = (int)TimePeriods.HourPlusThirtyOne,
            HourPlusThirtyTwo = (int)TimePeriods.HourPlusThirtyTwo,
            HourPlusThirtyThree = (int)TimePeriods.HourPlusThirtyThree,
            HourPlusThirtyFour = (int)TimePeriods.HourPlusThirtyFour,
            HourPlusThirtyFive = (int)TimePeriods.HourPlusThirtyFive,
            HourPlusThirtySix = (int)TimePeriods.HourPlusThirtySix,
            HourPlusThirtySeven = (int)TimePeriods.HourPlusThirtySeven,
            HourPlusThirtyEight = (int)TimePeriods.HourPlusThirtyEight,
            HourPlusThirtyNine = (int)TimePeriods.HourPlusThirtyNine,
            HourPlusForty = (int)TimePeriods.HourPlusForty,
            HourPlusFortyOne = (int)TimePeriods.HourPlusFortyOne,
            HourPlusFortyTwo = (int)TimePeriods.HourPlusFortyTwo,
            HourPlusFortyThree = (int)TimePeriods.HourPlusFortyThree,
            HourPlusFortyFour = (int)TimePeriods.HourPlusFortyFour,
            HourPlusFortyFive = (int)TimePeriods.HourPlusFortyFive,
            HourPlusFortySix = (int)TimePeriods.HourPlusFortySix,
            HourPlusFortySeven = (int)TimePeriods.HourPlusFortySeven,
            First_12am = (int)TimePeriods.First_12am,
            First_1am = (int)TimePeriods.First_1am,
            First_2am = (int)TimePeriods.First_2am,
            First_3am = (int)TimePeriods.First_3am,
            First_4am = (int)TimePeriods.First_4am,
            First_5am = (int)TimePeriods.First_5am,
            First_6am = (int)TimePeriods.First_6am,
            First_7am = (int)TimePeriods.First_7am,
            First_8am = (int)TimePeriods.First_8am,
            First_9am = (int)TimePeriods.First_9am,
            First_10am = (int)TimePeriods.First_10am,
            First_11am = (int)TimePeriods.First_11am,
            First_12pm = (int)TimePeriods.First_12pm,
            First_1pm = (int)TimePeriods.First_1pm,
            First_2pm = (int)TimePeriods.First_2pm,
            First_3pm = (int)TimePeriods.First_3pm,
            First_4pm = (int)TimePeriods.First_4pm,
            First_5pm = (int)TimePeriods.First_5pm,
            First_6pm = (int)TimePeriods.First_6pm,
            First_7pm = (int)TimePeriods.First_7pm,
            First_8pm = (int)TimePeriods.First_8pm,
            First_9pm = (int)TimePeriods.First_9pm,
            First_10pm = (int)TimePeriods.First_10pm,
            First_11pm = (int)TimePeriods.First_11pm,
            Second_12am = (int)TimePeriods.Second_12am,
            Second_1am = (int)TimePeriods.Second_1am,
            Second_2am = (int)TimePeriods.Second_2am,
            Second_3am = (int)TimePeriods.Second_3am,
            Second_4am = (int)TimePeriods.Second_4am,
            Second_5am = (int)TimePeriods.Second_5am,
            Second_6am = (int)TimePeriods.Second_6am,
            Second_7am = (int)TimePeriods.Second_7am,
            Second_8am = (int)TimePeriods.Second_8am,
            Second_9am = (int)TimePeriods.Second_9am,
            Second_10am = (int)TimePeriods.Second_10am,
            Second_11am = (int)TimePeriods.Second_11am,
            Second_12pm = (int)TimePeriods.Second_12pm,
            Second_1pm = (int)TimePeriods.Second_1pm,
            Second_2pm = (int)TimePeriods.Second_2pm,
            Second_3pm = (int)TimePeriods.Second_3pm,
            Second_4pm = (int)TimePeriods.Second_4pm,
            Second_5pm = (int)TimePeriods.Second_5pm,
            Second_6pm = (int)TimePeriods.Second_6pm,
            Second_7pm = (int)TimePeriods.Second_7pm,
            Second_8pm = (int)TimePeriods.Second_8pm,
            Second_9pm = (int)TimePeriods.Second_9pm,
            Second_10pm = (int)TimePeriods.Second_10pm,
            Second_11p = (int)TimePeriods.Second_11pm
        }

        /// <summary>
        /// 12-hour dayparts at 07:00 and 19:00 from yesterday through tomorrow night, the four
        /// rolling 12-hour blocks, and the eight daily blocks after them.
        /// </summary>
        public enum DateTimePart1
        {
            Yesterday = (int)TimePeriods.Yesterday,
            Last_Night = (int)TimePeriods.Last_Night,
            Today = (int)TimePeriods.Today,
            Tonight = (int)TimePeriods.Tonight,
            Tomorrow = (int)TimePeriods.Tomorrow,
            Tomorrow_Night = (int)TimePeriods.Tomorrow_Night,
            Next_12_Hours = (int)TimePeriods.Next_12_Hours,
            Next_12_to_24_Hours = (int)TimePeriods.Next_12_to_24_Hours,
            Next_24_to_36_Hours = (int)TimePeriods.Next_24_to_36_Hours,
            Next_36_to_48_Hours = (int)TimePeriods.Next_36_to_48_Hours,
            Next_48_to_72_Hours = (int)TimePeriods.Next_48_to_72_Hours,
            Next_72_to_96_Hours = (int)TimePeriods.Next_72_to_96_Hours,
            Next_96_to_120_Hours = (int)TimePeriods.Next_96_to_120_Hours,
            Next_120_to_144_Hours = (int)TimePeriods.Next_120_to_144_Hours,
            Next_144_to_168_Hours = (int)TimePeriods.Next_144_to_168_Hours,
            Next_168_to_192_Hours = (int)TimePeriods.Next_168_to_192_Hours,
            Next_192_to_216_Hours = (int)TimePeriods.Next_192_to_216_Hours,
            Next_216_to_240_Hours = (int)TimePeriods.Next_216_to_240_Hours,
        }

        /// <summary>
        /// Subset of DateTimePart1 without the daily blocks from 48 hours onward.
        /// </summary>
        public enum DateTimePart2
        {
            Yesterday = (int)TimePeriods.Yesterday,
            Last_Night = (int)TimePeriods.Last_Night,
            Today = (int)TimePeriods.Today,
            Tonight = (int)TimePeriods.Tonight,
            Tomorrow = (int)TimePeriods.Tomorrow,
            Tomorrow_Night = (int)TimePeriods.Tomorrow_Night,
            Next_12_Hours = (int)TimePeriods.Next_12_Hours,
            Next_12_to_24_Hours = (int)TimePeriods.Next_12_to_24_Hours,
            Next_24_to_36_Hours = (int)TimePeriods.Next_24_to_36_Hours,
            Next_36_to_48_Hours = (int)TimePeriods.Next_36_to_48_Hours
        }

        /// <summary>
        /// Six-hour dayparts on the 01:00, 07:00, 13:00 and 19:00 grid, both fixed to today and
        /// rolling from the current hour.
        /// </summary>
        public enum DateTimePart3
        {
            Night = (int)TimePeriods.Night,
            Morning = (int)TimePeriods.Morning,
            Afternoon = (int)TimePeriods.Afternoon,
            Evening = (int)TimePeriods.Evening,
            Next_6_Hours = (int)TimePeriods.Next_6_Hours,
            Next_6_to_12_Hours = (int)TimePeriods.Next_6_to_12_Hours,
            Next_12_to_18_Hours = (int)TimePeriods.Next_12_to_18_Hours,
            Next_18_to_24_Hours = (int)TimePeriods.Next_18_to_24_Hours
        }

        /// <summary>
        /// Supplies the key names and, through each member's position, the offsets the loaders cast
        /// back to names; members are numbered from 0 in declaration order, so inserting or
        /// reordering one shifts every offset after it. The DayName and Name variants hold weekday
        /// text rather than dates and appear in none of the public enums.
        /// </summary>
        private enum TimePeriods
        {
            /// <summary>
            /// Offset 0: first of the 11 dated days.
            /// </summary>
            DayMinusOne,
            DayPlusZero,
            DayPlusOne,
            DayPlusTwo,
            DayPlusThree,
            DayPlusFour,
            DayPlusFive,
            DayPlusSix,
            DayPlusSeven,
            DayPlusEight,
            DayPlusNine,
            /// <summary>
            /// Offset 11: weekday-name variants of those 11 days.
            /// </summary>
            DayNameMinusOne,
            DayNamePlusZero,
            DayNamePlusOne,
            DayNamePlusTwo,
            DayNamePlusThree,
            DayNamePlusFour,
            DayNamePlusFive,
            DayNamePlusSix,
            DayNamePlusSeven,
            DayNamePlusEight,
            DayNamePlusNine,
            /// <summary>
            /// Offset 22: FirstX weekday keys, with the SecondX keys seven positions later at 29.
            /// </summary>
            FirstSunday,
            FirstMonday,
            FirstTuesday,
            FirstWednesday,
            FirstThursday,
            FirstFriday,
            FirstSaturday,
            SecondSunday,
            SecondMonday,
            SecondTuesday,
            SecondWednesday,
            SecondThursday,
            SecondFriday,
            SecondSaturday,
            /// <summary>
            /// Offset 36: the 48 rolling hour keys.
            /// </summary>
            HourPlusZero,
            HourPlusOne,
            HourPlusTwo,
            HourPlusThree,
            HourPlusFour,
            HourPlusFive,
            HourPlusSix,
            HourPlusSeven,
            HourPlusEight,
            HourPlusNine,
            HourPlusTen,
            HourPlusEleven,
            HourPlusTwelve,
            HourPlusThirteen,
            HourPlusFourteen,
            HourPlusFifteen,
            HourPlusSixteen,
            HourPlusSeventeen,
            HourPlusEightteen,
            HourPlusNineteen,
            HourPlusTwenty,
            HourPlusTwentyOne,
            HourPlusTwentyTwo,
            HourPlusTwentyThree,
            HourPlusTwentyFour,
            HourPlusTwentyFive,
            HourPlusTwentySix,
            HourPlusTwentySeven,
            HourPlusTwentyEight,
            HourPlusTwentyNine,
            HourPlusThirty,
            HourPlusThirtyOne,
            HourPlusThirtyTwo,
            HourPlusThirtyThree,
            HourPlusThirtyFour,
            HourPlusThirtyFive,
            HourPlusThirtySix,
            HourPlusThirtySeven,
            HourPlusThirtyEight,
            HourPlusThirtyNine,
            HourPlusForty,
            HourPlusFortyOne,
            HourPlusFortyTwo,
            HourPlusFortyThree,
            HourPlusFortyFour,
            HourPlusFortyFive,
            HourPlusFortySix,
            HourPlusFortySeven,
            /// <summary>
            /// Offset 84: First_X clock-hour keys, with Second_X 24 positions later at 108.
            /// </summary>
            First_12am,
            First_1am,
            First_2am,
            First_3am,
            First_4am,
            First_5am,
            First_6am,
            First_7am,
            First_8am,
            First_9am,
            First_10am,
            First_11am,
            First_12pm,
            First_1pm,
            First_2pm,
            First_3pm,
            First_4pm,
            First_5pm,
            First_6pm,
            First_7pm,
            First_8pm,
            First_9pm,
            First_10pm,
            First_11pm,
            Second_12am,
            Second_1am,
            Second_2am,
            Second_3am,
            Second_4am,
            Second_5am,
            Second_6am,
            Second_7am,
            Second_8am,
            Second_9am,
            Second_10am,
            Second_11am,
            Second_12pm,
            Second_1pm,
            Second_2pm,
            Second_3pm,
            Second_4pm,
            Second_5pm,
            Second_6pm,
            Second_7pm,
            Second_8pm,
            Second_9pm,
            Second_10pm,
            Second_11pm,
            /// <summary>
            /// Offset 132: six 12-hour dayparts starting yesterday 07:00.
            /// </summary>
            Yesterday,
            Last_Night,
            Today,
            Tonight,
            Tomorrow,
            Tomorrow_Night,
            /// <summary>
            /// Offset 138: weekday-name variants of those six dayparts.
            /// </summary>
            YesterdayName,
            Last_NightName,
            TodayName,
            TonightName,
            TomorrowName,
            Tomorrow_NightName,
            /// <summary>
            /// Offset 144: four rolling 12-hour blocks.
            /// </summary>
            Next_12_Hours,
            Next_12_to_24_Hours,
            Next_24_to_36_Hours,
            Next_36_to_48_Hours,
            /// <summary>
            /// Offset 148: eight rolling daily blocks.
            /// </summary>
            Next_48_to_72_Hours,
            Next_72_to_96_Hours,
            Next_96_to_120_Hours,
            Next_120_to_144_Hours,
            Next_144_to_168_Hours,
            Next_168_to_192_Hours,
            Next_192_to_216_Hours,
            Next_216_to_240_Hours,
            /// <summary>
            /// Offset 156: today's fixed 6-hour dayparts.
            /// </summary>
            Night,
            Morning,
            Afternoon,
            Evening,
            /// <summary>
            /// Offset 160: four rolling 6-hour blocks, ending with the last member at 163.
            /// </summary>
            Next_6_Hours,
            Next_6_to_12_Hours,
            Next_12_to_18_Hours,
            Next_18_to_24_Hours,
        }

        #endregion Enums 

        #region Methods (2)

        // Public Methods (1) 

        public static IDictionary<string, string> BuildDataViewTimes()
        {
            // Keys are added with Add, so writing any period name twice would throw; each loader
            // owns a disjoint range of offsets.
            var result = new Dictionary<string, string>();

            // The clock is read once so every entry derives from the same instant.
            DateTime dt = DateTime.Now;

            // The hour is captured before dt is truncated, because the loaders receive midnight
            // and the hour separately.
            int hour = dt.Hour;
            int min = dt.Minute;
            int sec = dt.Second;
            // Today's weekday decides which FirstX key maps to today.
            var dow = dt.DayOfWeek;

            // Local midnight today, the base every loader offsets from; a call at 14:35 passes
            // this midnight and hour 14.
            dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Local);
            var day = dt.Subtract(new TimeSpan(24, 0, 0));

            LoadRelativeDayEntries(dt, result);
            LoadRelativeDayNameEntries(dt, result);
            LoadAbsoluteDayEntries(dt, dow, result);

            // Relative hours step through UTC, while the absolute hours below add clock hours
            // directly.
            LoadRelativeHourEntries(dt, hour, result);
            LoadAbsoluteHourEntries(dt, hour, result);
            // Yesterday's midnight makes the six 12-hour blocks run from yesterday 07:00 to
            // tomorrow 19:00.
            LoadAbsoluteDaypartEntries(
                dt.Subtract(new TimeSpan(24, 0, 0)), // For 12hr dayparts we need to back up one day
                result);

            LoadAbsoluteDaypartNameEntries(
                dt.Subtract(new TimeSpan(24, 0, 0)), // For 12hr dayparts we need to back up one day
                result);
            
            // Both 6-hour loaders take today's midnight; the relative one moves to tomorrow itself
            // when the hour is 23.
            LoadAbsolute6hrDaypartEntries(dt, hour, result);
            LoadRelative6hrDaypartEntries(dt, hour, result);
            LoadRelative12hrDaypartEntries(dt, hour, result);
            // From 17:00 on, the daily blocks start at 07:00 three days ahead instead of two.
            LoadRelative24hrDaypartEntries(hour >= 17 ? dt.AddDays(1) : dt, result);

            return result;
        }

        /// <summary>
        /// Fills offsets 0-10 with yyyyMMdd strings for the 11 days from yesterday through nine
        /// days ahead.
        /// </summary>
        private static void LoadRelativeDayEntries(DateTime dt, Dictionary<string, string> result)
        {
            int pos = 0;   // array position

            // Subtracting 24 hours from local midnight is plain clock arithmetic, so it lands on
            // yesterday's midnight.
            var day = dt.Subtract(new TimeSpan(24, 0, 0));

            for (int i = 0; i < 11; i++)
            {
                // Casting pos + i back to the enum turns the loop index into the key name:
                // DayMinusOne at i = 0 and DayPlusNine at i = 10.
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), day.ToString("yyyyMMdd"));

                day = day.AddDays(1);
            }
        }

        /// <summary>
        /// Same 11-day walk as the relative day entries, but stores the English weekday name from
        /// DayOfWeek.ToString() under offsets 11-21.
        /// </summary>
        private static void LoadRelativeDayNameEntries(DateTime dt, Dictionary<string, string> result)
        {
            int pos = 11;   // array position
            var day = dt.Subtract(new TimeSpan(24, 0, 0));

            for (int i = 0; i < 11; i++)
            {
                // i.e. Wednesday
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), day.DayOfWeek.ToString());

                day = day.AddDays(1);
            }
        }

        /// <summary>
        /// Fills the FirstX and SecondX keys (offsets 22-35): FirstX is the date of weekday X
        /// within the seven days starting today, and SecondX the date a week later.
        /// </summary>
        private static void LoadAbsoluteDayEntries(DateTime dt, DayOfWeek dow, Dictionary<string, string> result)
        {
            int pos = 22;

            // Today's weekday picks the starting key; Sunday keeps the default 22.
            switch (dow)
            {
                case DayOfWeek.Monday:
                    pos = 23;
                    break;
                case DayOfWeek.Tuesday:
                    pos = 24;
                    break;
                case DayOfWeek.Wednesday:
                    pos = 25;
                    break;
                case DayOfWeek.Thursday:
                    pos = 26;
                    break;
                case DayOfWeek.Friday:
                    pos = 27;
                    break;
                case DayOfWeek.Saturday:
                    pos = 28;
                    break;
            }

            // Example for a Wednesday: FirstWednesday is today and FirstSaturday three days ahead,
            // then pos wraps so FirstSunday is four days ahead and FirstTuesday six; each SecondX
            // adds seven days.
            for (int i = 0; i < 7; i++)
            {
                var name1 = (TimePeriods)pos;
                result.Add(Enum.GetName(typeof(TimePeriods), name1), dt.ToString("yyyyMMdd"));

                var name2 = (TimePeriods)(pos + 7);
                result.Add(Enum.GetName(typeof(TimePeriods), name2), dt.AddDays(7).ToString("yyyyMMdd"));

                // Without the wrap, pos would move past FirstSaturday into the SecondX keys.
                if (name1 == TimePeriods.FirstSaturday)
                {
                    pos = 21; // "Sunday"
                }

                // DateTime is a value type, so advancing the parameter copy does not affect the
                // caller.
                dt = dt.AddDays(1);
                pos++;
            }
        }

        /// <summary>
        /// Fills offsets 36-83 with the start of the current hour and the 47 hours after it in the
        /// yyyyMMdd-HH0000 form, for example ending -140000 for 14:00.
        /// </summary>
        private static void LoadRelativeHourEntries(DateTime dt, int hour, Dictionary<string, string> result)
        {
            // Temporarily convert to UTC so that we don't screw up the time zones
            dt = TimeZoneInfo.ConvertTimeToUtc(dt);
            // Adding the hour in UTC counts elapsed hours from midnight rather than clock hours.
            dt = dt.AddHours(hour);

            // Convert back to local time
            dt = TimeZoneInfo.ConvertTimeFromUtc(dt, TimeZoneInfo.Local);

            int pos = 36;

            // Each step is one real hour, so on a day when the local clock changes the formatted
            // labels can skip or repeat an hour while the 48 keys stay distinct.
            for (int i = 0; i < 48; i++)
            {
                var name = (TimePeriods)(pos + i);
                // HH gives the 24-hour clock and the quoted 0000 is literal, so minutes and
                // seconds always read as zero.
                result.Add(Enum.GetName(typeof(TimePeriods), name), dt.ToString("yyyyMMdd'-'HH'0000'"));

                // Temporarily convert to UTC so that we don't screw up the time zones
                dt = TimeZoneInfo.ConvertTimeToUtc(dt);
                dt = dt.AddHours(1);

                // Convert back to local time
                dt = TimeZoneInfo.ConvertTimeFromUtc(dt, TimeZoneInfo.Local);
            }
        }

        /// <summary>
        /// Fills offsets 84-131: First_X holds the next occurrence of clock hour X, starting with
        /// the current hour, and Second_X the same hour a day later.
        /// </summary>
        private static void LoadAbsoluteHourEntries(DateTime dt, int hour, Dictionary<string, string> result)
        {
            // Unlike the relative hours, this adds clock hours to local midnight without going
            // through UTC.
            dt = dt.AddHours(hour);

            // First_12am sits at offset 84, so adding the hour selects the current hour's key; at
            // 22:00 pos is 106, First_10pm.
            int pos = 84 + hour;   // array position

            // Example at 22:00: First_10pm is today 22:00 and First_11pm today 23:00, then the
            // wrap makes First_12am tomorrow 00:00 through First_9pm tomorrow 21:00.
            for (int i = 0; i < 24; i++)
            {
                var name1 = (TimePeriods)pos;
                result.Add(Enum.GetName(typeof(TimePeriods), name1), dt.ToString("yyyyMMdd'-'HH'0000'"));

                var name2 = (TimePeriods)(pos + 24);
                // Each Second_X key sits 24 positions after its First_X key.
                result.Add(Enum.GetName(typeof(TimePeriods), name2), dt.AddDays(1).ToString("yyyyMMdd'-'HH'0000'"));

                // reset for day roll over
                if (name1 == TimePeriods.First_11pm)
                {
                    // Setting 83 lets the following pos++ land on First_12am, continuing into the
                    // next day's early hours.
                    pos = 83;
                }

                dt = dt.AddHours(1);
                pos++;
            }
        }

        /// <summary>
        /// Fills offsets 132-137 with six 12-hour starts alternating 07:00 and 19:00; from
        /// yesterday's midnight, Yesterday is yesterday 07:00 and Tomorrow_Night is tomorrow 19:00,
        /// whatever the current hour.
        /// </summary>
        private static void LoadAbsoluteDaypartEntries(DateTime dt, Dictionary<string, string> result)
        {
            dt = dt.AddHours(7); // Want dt pointed toward local 7am

            int pos = 132;

            for (int i = 0; i < 6; i++)
            {
                var name1 = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name1), dt.ToString("yyyyMMdd'-'HH'0000'"));

                dt = dt.AddHours(12);
            }
        }

        /// <summary>
        /// Same six 12-hour steps as the daypart entries, but stores weekday names under offsets
        /// 138-143 and marks the 19:00 steps as night.
        /// </summary>
        private static void LoadAbsoluteDaypartNameEntries(DateTime dt, Dictionary<string, string> result)
        {
            dt = dt.AddHours(7); // Want dt pointed toward local 7am

            int pos = 138;

            int count = 0;

            for (int i = 0; i < 6; i++)
            {
                var name1 = (TimePeriods)(pos + i);
                var val = dt.DayOfWeek.ToString();

                // Only the remainder is used: odd i marks a 19:00 step, so TonightName at i = 3
                // becomes today's weekday name followed by " Night".
                Math.DivRem(i, 2, out count);
                if (count == 1)
                {
                    val = val + " Night";
                }

                result.Add(Enum.GetName(typeof(TimePeriods), name1), val);

                dt = dt.AddHours(12);
            }
        }

        /// <summary>
        /// Fills offsets 144-147 with four consecutive 12-hour starts whose first start depends on
        /// the current hour.
        /// </summary>
        private static void LoadRelative12hrDaypartEntries(DateTime dt, int hour, Dictionary<string, string> result)
        {
            dt = dt.AddHours(7); // Want dt pointed toward local 7am

            // Move dt back so that dp0 points to last 7am
            if (hour < 5)
            {
                // Before 05:00 the first block starts at yesterday 19:00; at 03:00 the four starts
                // are yesterday 19:00, today 07:00, today 19:00 and tomorrow 07:00.
                dt = dt.Subtract( new TimeSpan(12,0,0) );
            }

            if (hour >= 17)
            {
                // From 17:00 the first block is today 19:00; from 05:00 to 16:59 it stays today
                // 07:00.
                dt = dt.AddHours(12);
            }

            int pos = 144;

            for (int i = 0; i < 4; i++)
            {
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), dt.ToString("yyyyMMdd'-'HH'0000'"));

                dt = dt.AddHours(12);
            }
        }

        /// <summary>
        /// Fills offsets 148-155 with eight daily 07:00 starts beginning two days after the date
        /// passed in, so before 17:00 they run from two to nine days ahead.
        /// </summary>
        private static void LoadRelative24hrDaypartEntries(DateTime dt, Dictionary<string, string> result)
        {
            dt = dt.AddHours(7); // Want dt pointed toward local 7am
            dt = dt.AddDays(2);

            int pos = 148;   // array position

            for (int i = 0; i < 8; i++)
            {
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), dt.ToString("yyyyMMdd'-'HH'0000'"));

                dt = dt.AddDays(1);
            }
        }

        /// <summary>
        /// Fills Night, Morning, Afternoon and Evening (offsets 156-159) with today's 01:00, 07:00,
        /// 13:00 and 19:00, whatever the current hour.
        /// </summary>
        private static void LoadAbsolute6hrDaypartEntries(DateTime dt, int hour, Dictionary<string, string> result)
        {
            dt = dt.AddHours(1);

            int pos = 156;

            for (int i = 0; i < 4; i++)
            {
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), dt.ToString("yyyyMMdd'-'HH'0000'"));

                dt = dt.AddHours(6);
            }
        }

        /// <summary>
        /// Fills offsets 160-163 with four 6-hour starts on the 01:00/07:00/13:00/19:00 grid, the
        /// first one chosen from the current hour.
        /// </summary>
        private static void LoadRelative6hrDaypartEntries(DateTime dt, int hour, Dictionary<string, string> result)
        {
            dt = dt.AddHours(1);
            // At 14:00 the starts are today 13:00 and 19:00, then tomorrow 01:00 and 07:00; before
            // 05:00 the first start stays today 01:00, and at 23:00 it is tomorrow 01:00.
            if (hour >= 5 && hour < 11)
            {
                dt = dt.AddHours(6);
            }
            else if (hour >= 11 && hour < 17)
            {
                dt = dt.AddHours(12);
            }
            else if (hour >= 17 && hour < 23)
            {
                dt = dt.AddHours(18);
            }
            else if (hour >= 23)
            {
                dt = dt.AddHours(24);
            }

            int pos = 160;

            for (int i = 0; i < 4; i++)
            {
                var name = (TimePeriods)(pos + i);
                result.Add(Enum.GetName(typeof(TimePeriods), name), dt.ToString("yyyyMMdd'-'HH'0000'"));

                dt = dt.AddHours(6);
            }
        }

        #endregion Methods
    }
}
