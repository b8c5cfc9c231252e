using System;

using System.Linq;

namespace SELREFEN.SE.Util
{
    public class DataFormat
    {

        static DataFormat()
        {
        }

        #region data conversion routines
        /// <summary>
        /// Seconds times 10^7 gives 100-ns ticks, and the constant is the 1601-to-1970 offset in
        /// those ticks. Example: 0 becomes 1970-01-01 UTC.
        /// </summary>
        public static DateTime UnixTimeToDateTime(uint timet)
        {
            // 10000000L is a long, so the product is computed as long and does not wrap
            // for any uint timet. Keep that in mind when changing the types.
            long i64 = 10000000L * timet + 116444736000000000;
            return DateTime.FromFileTimeUtc(i64);
        }
        

        public static uint DateTimeToUnixTime(DateTime dt, bool isutc)
        {
            long ft = 0;
            if (isutc)
            {
                ft = dt.ToFileTimeUtc();
            }
            else
            {
                ft = dt.ToFileTime();
            }
            // Reverses UnixTimeToDateTime; dividing truncates toward zero, which drops any
            // fraction of a second.
            ft -= 116444736000000000;
            ft /= 10000000;
            // Times before 1970 or after 2106 wrap around in the uint cast.
            return (uint)ft;
        }

        public static uint TicksToUnixTime(System.Int64 ticks, bool isutc)
        {
            // The new DateTime has Kind Unspecified; ToFileTimeUtc treats such a value as local
            // and converts it.
            System.DateTime dt = new System.DateTime(ticks);
            return DateTimeToUnixTime(dt,isutc);
        }

        public static string DateTimeToUnixTimeString(string t, bool isUTC, string fmt)
        {
            return DateTimeToUnixTimeString(t, isUTC, fmt, 0);
        }

        public static string DateTimeToUnixTimeString(string t, bool isUTC, string fmt, int offset)
        {
            System.DateTime dt = StringToDateTime(t, fmt, isUTC);
            string ss = "";

            if (offset == 0)
            {
                uint ut = DateTimeToUnixTime(dt, isUTC);
                ss = ut.ToString();
            }
            else
            {
                // The offset is in seconds and is applied before conversion; for example, offset
                // 3600 adds one hour.
                ss = DateTimeToUnixTime(dt.AddSeconds(offset), isUTC).ToString();
            }

            return ss;
        }

        #endregion

        #region routines for not only converting char strings to DateTime, but also to produce default times if missing data

        /// <summary>
        /// Any part missing from fmt is taken from the current time. Any parse or range failure
        /// logs a warning and returns the current time unchanged.
        /// </summary>
        protected static DateTime StringToDateTime(string t, string fmt, bool isUTC)
        {
            DateTime now = (isUTC) ? DateTime.UtcNow : DateTime.Now;
            DateTime result = now;

            try
            {
                int year = extract_(t, fmt, "YYYY", now.Year);
                int month = extract_(t, fmt, "MM", now.Month);
                int day = extract_(t, fmt, "DD", now.Day);

                int hour = extract_(t, fmt, "hh", now.Hour);
                int min = extract_(t, fmt, "mm", now.Minute);
                int sec = extract_(t, fmt, "ss", now.Second);

                result = (isUTC)
                    ? new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc)
                    : new DateTime(year, month, day, hour, min, sec, DateTimeKind.Local);
            }
            catch (Exception ex)
            {
                SELREFEN.Util.Logging.Log.Warning("Invalid date format: {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Searches in the format for the given part.  If found will pull the characters
        /// from the same index in the time string.  If not found, will use the default provided
        /// </summary>
        /// <param name="time">the time string</param>
        /// <param name="format">the format describing the time string</param>
        /// <param name="part">the format part to look for</param>
        /// <param name="dflt">the value used when the part is missing</param>
        /// <returns>the extracted value or the default</returns>
        private static int extract_(string time, string format, string part, int dflt)
        {
            // The search is case-sensitive: "MM" means month and "mm" means minute. The time
            // string must line up with fmt character for character.
            int index = format.IndexOf(part);
            if (index == -1)
            {
                return dflt;
            }
            else
            {
                // Throws when the time string is too short or the digits are not numeric; the
                // caller catches this.
                return Convert.ToInt32(time.Substring(index, part.Length));
            }
        }
        //END extract_

        #endregion
    }
}
