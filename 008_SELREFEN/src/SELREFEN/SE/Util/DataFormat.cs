/*
 * Converts between Unix seconds and DateTime by going through Windows file time, which is a count
 * of 100 ns units. It also parses a date and time out of a string, using a format string that
 * shows where each field sits. The string methods chain together: StringToDateTime builds a
 * DateTime, extract_ pulls each numeric field, and DateTimeToUnixTime turns the result into
 * seconds. Any field that the format leaves out is taken from the current UTC or local time.
 */
namespace SELREFEN.SE.Util
{
    using System;
    using SELREFEN.Util.Logging;

    public class DataFormat
    {
        /// <summary>
        /// Each second is 10,000,000 file-time units, so timet 60 adds 600,000,000 units and gives
        /// a result one minute after the one for timet 0.
        /// </summary>
        public static DateTime UnixTimeToDateTime(uint timet)
        {
            // unix time in 1sec resolution
            // .NET DateTime.Ticks in 100ns resolution (1ns = 1000ps)
            long time = (10000000L * timet) + 116444736000000000;
            DateTime dt = DateTime.FromFileTimeUtc(time);

            return dt;
        }

        /// <summary>
        /// isutc chooses ToFileTimeUtc, which treats dt as UTC, or ToFileTime, which first converts
        /// dt from local time. The integer division drops any fraction of a second.
        /// </summary>
        public static uint DateTimeToUnixTime(DateTime dt, bool isutc)
        {
            long ticks = 0;
            if (isutc)
            {
                ticks = dt.ToFileTimeUtc();
            }
            else
            {
                ticks = dt.ToFileTime();
            }

            ticks -= 116444736000000000;
            ticks /= 10000000;

            return (uint)ticks;
        }

        /// <summary>
        /// ticks are DateTime ticks, not file time, so they are wrapped in a DateTime and passed to
        /// the conversion above.
        /// </summary>
        public static uint TicksToUnixTime(long ticks, bool isutc)
        {
            DateTime dt = new DateTime(ticks);
            return DateTimeToUnixTime(dt, isutc);
        }

        public static string DateTimeToUnixTimeString(string t, bool isUTC, string fmt)
        {
            return DateTimeToUnixTimeString(t, isUTC, fmt, 0);
        }

        /// <summary>
        /// offset is in seconds and is added to the parsed time before conversion, so offset 3600
        /// gives a value 3600 larger.
        /// </summary>
        public static string DateTimeToUnixTimeString(string t, bool isUTC, string fmt, int offset)
        {
            DateTime dt = StringToDateTime(t, fmt, isUTC);
            string val = "";
            if (offset == 0)
            {
                uint utt = DateTimeToUnixTime(dt, isUTC);
                val = utt.ToString();
            }
            else
            {
                val = DateTimeToUnixTime(dt.AddSeconds(offset), isUTC).ToString();
            }
            return val;
        }

        /// <summary>
        /// Both the starting value and the fallback are the current time. If parsing or building
        /// the DateTime fails, for example month 13 or non-digits, a warning is logged and now is
        /// returned.
        /// </summary>
        protected static DateTime StringToDateTime(string t, string fmt, bool isUTC)
        {
            DateTime dt = new DateTime();
            if (isUTC)
            {
                dt = DateTime.UtcNow;
            }
            else
            {
                dt = DateTime.Now;
            }
            DateTime now = dt;

            int year = now.Year;
            int month = now.Month;
            int day = now.Day;
            int hour = now.Hour;
            int minute = now.Minute;
            int second = now.Second;

            try
            {
                // Tokens are case-sensitive: MM is month and mm is minute. hh is passed to
                // DateTime as 0–23. With fmt "hh:mm" and t "07:45", hour becomes 7, minute 45, and
                // the date and seconds come from now.
                year = extract_(t, fmt, "YYYY", year);
                month = extract_(t, fmt, "MM", month);
                day = extract_(t, fmt, "DD", day);
                hour = extract_(t, fmt, "hh", hour);
                minute = extract_(t, fmt, "mm", minute);
                second = extract_(t, fmt, "ss", second);
                if (isUTC)
                {
                    dt = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                }
                else
                {
                    dt = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                }
            }
            catch (Exception dfe)
            {
                Log.Warning("Invalid date format: {0}", dfe.Message);
            }

            return dt;
        }

        /// <summary>
        /// The field is read at the same index that the token has in format, with the token's
        /// length. Because of this, t must line up character for character with format. A t that is
        /// too short or not numeric throws, and StringToDateTime catches that.
        /// </summary>
        private static int extract_(string time, string format, string part, int dflt)
        {
            int secs = format.IndexOf(part);
            if (secs == -1)
            {
                return dflt;
            }
            return Convert.ToInt32(time.Substring(secs, part.Length));
        }
    }
}
