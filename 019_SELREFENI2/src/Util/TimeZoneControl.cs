using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using SELREFEN.SE.Util;
using Microsoft.Win32;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Static helpers that set the machine time zone from either a registry zone name or a
    /// seven-field encoded string, and then correct the clock. The Set methods swallow every
    /// exception, log it, and return false.
    /// </summary>
    public static class TimeZoneControl
    {
        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        #region Standard Timezone Methods
        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto)]
        static extern int GetTimeZoneInformation(
            out TimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll", SetLastError = true,
            CharSet = CharSet.Auto)]
        static extern bool SetTimeZoneInformation(
            [In] ref TimeZoneInformation lpTimeZoneInformation);
        #endregion

        #region Dynamic Timezone Methods
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetDynamicTimeZoneInformation(
            out DynamicTimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool SetDynamicTimeZoneInformation(
            [In] ref DynamicTimeZoneInformation lpTimeZoneInformation);
        #endregion

        [DllImport("kernel32.dll", SetLastError = true,
            CharSet = CharSet.Auto)]
        static extern bool SystemTimeToTzSpecificLocalTime(
            IntPtr lpTimeZoneInformation,
            [In] ref SETools.LOCALTIME lpUniversalTime,
            out SETools.LOCALTIME lpLocalTime);

        #region Timezone notification methods
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd,
            uint Msg, 
            UIntPtr wParam, 
            IntPtr lParam, 
            SendMessageTimeoutFlags fuFlags, 
            uint uTimeout, 
            out UIntPtr lpdwResult);

        /// <summary>
        /// This handle sends the message to every top-level window. That is how running programs
        /// learn that the time zone changed.
        /// </summary>
        private static IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr windowHandle, 
            uint Msg, 
            IntPtr wParam, 
            IntPtr lParam, 
            SendMessageTimeoutFlags flags, 
            uint timeout, 
            out IntPtr result);

        /// <summary>
        /// Broadcasts a setting-change message and waits up to 1000 ms per window. SMTO_ABORTIFHUNG
        /// stops the wait on a hung window, so one stuck program cannot block the change for long.
        /// </summary>
        private static void SendMessageTimeout()
        {
            //Notification logic
            uint WM_SETTINGCHANGE = 0x001A;
            IntPtr lpdwResult = IntPtr.Zero;

            //Can't pass null to PInvoke due to type safety (can't determine
            //which overload function has to be called based on the type of the
            //passed in null.
            SendMessageTimeout(HWND_BROADCAST,
                WM_SETTINGCHANGE,
                IntPtr.Zero,
                IntPtr.Zero,
                SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                1000,
                out lpdwResult);
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SendNotifyMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern uint RegisterWindowMessage(string message);
        #endregion

        /// <summary>
        /// Sets the time zone of the local computer.  The time zone to set is
        /// determined by the parameter.  If we're on a pre-Vista system we use
        /// the set tmz method, Otherwise we use the set dynamic tmz method.
        /// </summary>
        /// <param name="newTimeZoneStr"></param>
        /// <returns></returns>
        public static bool SetTimeZone(string newTimeZoneStr)
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // Windows XP and Server 2003 report major version 5, and Vista and later report 6 or
            // higher. Only the newer systems get the dynamic API, which carries a key name and a
            // dynamic-DST flag.
            if (osInfo.Version.Major > 5)
                return SetDynamicTimeZone(newTimeZoneStr);
            else
                return SetPreVistaTimeZone(newTimeZoneStr);
        }

        /// <summary>
        /// Sets the time zone of the local computer.  The time zone to set is
        /// determined by the parameter.
        /// </summary>
        /// <param name="newTimeZoneStr"></param>
        /// <returns></returns>
        public static bool SetPreVistaTimeZone(string newTimeZoneStr)
        {
            try
            {
                //Force to decache the timezones (This was failing because
                //the system values were being cached by the framework and
                //TimeZoneInfo.Local was returning stale data)
                TimeZoneInfo.ClearCachedData();

                TimeZoneInformation newLocalTimeZone =
                    GetTimeZoneInformationFromString(newTimeZoneStr);

                TimeZoneInformation currentLocalTimeZone =
                    GetCurrentTimeZoneInformation();

                //if there's no change we shouldn't need to set it
                if (newLocalTimeZone.Equals(currentLocalTimeZone))
                    return false;

                //Get the current and request local and universal system time
                SETools.LOCALTIME universalSystemTimeFromLocal;
                SETools.LOCALTIME universalSystemTimeFromUniversal;
                // Both times are taken before the zone changes. The first is the current UTC
                // clock. The second is that same instant converted into the new zone, and it is
                // written back as local time after the switch.
                GetLocalAndUniversalSystemTime(newLocalTimeZone,
                    out universalSystemTimeFromLocal,
                    out universalSystemTimeFromUniversal);

                // SetLastError is true on this import, so the parameterless Win32Exception picks
                // up the Windows error code of the failed call.
                if (!SetTimeZoneInformation(ref newLocalTimeZone))
                    throw new Win32Exception();

                //Fix for Windows 7.  The Daylight Savings checkbox wasn't
                //being set even though the settings were fine.
                SetRegistryForDstCheckBox(newLocalTimeZone.daylightDate.month);

                //This is needed since the system time is being stored as the 
                //universal time and the local time is correct.  After we set
                //the timezone both the system time and local time will show the
                //proper time (in the new timezone) and but the system time 
                //will be off by the offset.  
                //We need the times to be set exactly the same which means we
                //need to set the system time (shown below) and then set the
                //local time (see next two statements)) based off the system 
                //time that's set below.
                SETools.SetSystemTime(ref universalSystemTimeFromLocal);

                //Set the local time based off the system time we just set
                //NOTE: If we were only setting the universal time we can stop
                //here.
                SETools.SetLocalTime(ref universalSystemTimeFromUniversal);

                SendMessageTimeout();

                // Only this path records the identity-change event. The old value logged is the
                // previous standard name, and the new value is the raw input string.
                SELREFEN.SE.Util.BackChannelEvents.EventLogger.LogEvent(new SELREFEN.SE.Util.BackChannelEvents.IdentityChangeEvent("timeZone", currentLocalTimeZone.standardName, newTimeZoneStr));
            }
            catch (TimeZoneNotFoundException ex)
            {
                //The passed in time zone is not valid
                SELREFEN.Util.Logging.Log.Error("Passed in timezone not found {0}, Exception: {1}", newTimeZoneStr, ex.ToString());
                return false;
            }
            catch (InvalidTimeZoneException ex)
            {
                //Not sure when this exception is thrown
                SELREFEN.Util.Logging.Log.Error("Unable to retrieve the {0} time zone. Exception {1}", newTimeZoneStr, ex);
                return false;
            }
            catch (Exception ex)
            {
                //Some other error occurred processing the time zone
                SELREFEN.Util.Logging.Log.Error("Unable to change the {0} time zone. Exception {1}", newTimeZoneStr, ex);
                // Any failure after the zone was set also lands here, so false does not guarantee
                // the zone is unchanged.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns time zone information populated from a string.  The string
        /// may contain the timezone name or the encoded time zone.
        /// </summary>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        public static TimeZoneInformation GetTimeZoneInformationFromString(string timeZone)
        {
            //If this is in an encoded format build the timezone
            //via the encoded values
            if (System.Text.RegularExpressions.Regex.IsMatch(timeZone,
                @"^[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*$"))
                return DecodeCustomTimeZoneStringAsTimeZoneInformation(timeZone);
            else //Retrieve the timezone from the system
                return DecodeStandardTimeZoneStringAsTimeZoneInformation(
                    timeZone);
        }

        /// <summary>
        /// Determines the current time zone (standard) for the local computer.
        /// </summary>
        /// <returns></returns>
        public static TimeZoneInformation GetCurrentTimeZoneInformation()
        {
            TimeZoneInformation tmz;
            // The return code only reports whether DST is active and is not checked. The out
            // structure is used as filled.
            int ir = GetTimeZoneInformation(out tmz);
            return tmz;
        }

        private static void SetRegistryForDstCheckBox(int daylightMonth)
        {
            const string registryTimeZoneKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\TimeZoneInformation";

            //If the daylight date is 0 (non-leap day) then
            //dynamic dst is disabled (Checkbox will be unchecked)
            if (daylightMonth == 0)
                Registry.SetValue(registryTimeZoneKey,
                    "DisableAutoDaylightTimeSet", 1);
            else
                Registry.SetValue(registryTimeZoneKey,
                    "DisableAutoDaylightTimeSet", 0);
        } 

        #region Private internal methods for standard timezone used
        /// <summary>
        /// Decodes the string which matches a timezone in the registry
        /// and turns it into a time zone information structure
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static TimeZoneInformation DecodeStandardTimeZoneStringAsTimeZoneInformation(
            string name)
        {
            TimeZoneInformation tzi = new TimeZoneInformation();
            RegistryKey tzRKey =
                Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones");

            bool found = false;
            foreach (string possibleTz in tzRKey.GetSubKeyNames())
            {
                // The comparison is case-sensitive (ignoreCase is false). The name must match the
                // registry subkey spelling exactly, or NotSupportedTimeZoneException is thrown.
                if (String.Compare(possibleTz, name, false) == 0)
                {
                    RegistryKey tzKey = tzRKey.OpenSubKey(possibleTz);

                    // The TZI value holds the biases and both transition dates in binary form. The
                    // display names come from the separate Std and Dlt values.
                    byte[] tzArr = (byte[])tzKey.GetValue("TZI");
                    REG_TZI_FORMAT regTz = MarshalTziByteArrayToRegTimeZone(tzArr);

                    tzi.bias = regTz.bias;
                    tzi.daylightBias = regTz.daylightBias;
                    tzi.daylightDate = regTz.daylightDate;
                    tzi.daylightName = (String)tzKey.GetValue("Dlt");
                    tzi.standardBias = regTz.standardBias;
                    tzi.standardDate = regTz.standardDate;
                    tzi.standardName = (String)tzKey.GetValue("Std");
                    found = true;
                    break;
                }
            }
            if(!found)
            {
                // This exception derives from NotSupportedException, so the generic catch in the
                // Set methods logs it and returns false.
                throw new NotSupportedTimeZoneException(
                    String.Format("The received value \"{0}\" is not a " +
                    "supported TimeZone", name));
            }

            return tzi;
        }

        public static TimeZoneInformation DecodeCustomTimeZoneStringAsTimeZoneInformation(string encodedTZ)
        {
            string[] strTZ = encodedTZ.Split('|');

            // The check is repeated here because this method is public and can be called without
            // the regex filter in front of it.
            if (strTZ.Length != 7)
                throw new FormatException(string.Format(
                    "Encoded Time Zone String is not in the correct format {0}",
                    encodedTZ));

            TimeZoneInformation timeZone = new TimeZoneInformation();

            // Bias is the only required field. An empty first field makes Convert.ToInt32 throw
            // FormatException.
            timeZone.bias = Convert.ToInt32(strTZ[0]);
            timeZone.daylightBias = string.IsNullOrEmpty(strTZ[1]) ? 0 : System.Convert.ToInt32(strTZ[1]);
            // An empty date field becomes an all-zero SYSTEMTIME. Its month is 0, which Windows
            // reads as "no transition".
            timeZone.daylightDate = string.IsNullOrEmpty(strTZ[2]) ? DecodeSystemDate("0:0:0:0:0:0:0:0") : DecodeSystemDate(strTZ[2]);
            timeZone.daylightName = strTZ[3];
            timeZone.standardBias = string.IsNullOrEmpty(strTZ[4]) ? 0 : System.Convert.ToInt32(strTZ[4]);
            timeZone.standardDate = string.IsNullOrEmpty(strTZ[5]) ? DecodeSystemDate("0:0:0:0:0:0:0:0") : DecodeSystemDate(strTZ[5]);
            timeZone.standardName = strTZ[6];

            return timeZone;
        }
        #endregion

        #region Timezone methods to use for Dynamic TimeZone
        /// <summary>
        /// Sets the dynamic time zone of the local computer.  The time zone to
        /// set is determined by the parameter.
        /// </summary>
        /// <param name="newTimeZoneStr"></param>
        /// <returns></returns>
        public static bool SetDynamicTimeZone(string newTimeZoneStr)
        {
            try
            {
                //Force to decache the timezones (This was failing because
                //the system values were being cached by the framework and
                //TimeZoneInfo.Local was returning stale data)
                TimeZoneInfo.ClearCachedData();

                DynamicTimeZoneInformation newLocalTimeZone =
                    GetDynamicTimeZoneFromString(newTimeZoneStr);

                //Need to have standard TZ to get computed for local and
                //Universal TimeZones (Probably a better way to do this)
                TimeZoneInformation newLocalTimeZoneStd =
                    GetTimeZoneInformationFromString(newTimeZoneStr);

                DynamicTimeZoneInformation currentLocalTimeZone =
                    GetDynamicTimeZone();

                //if there's no change we shouldn't need to set it
                if (newLocalTimeZone.Equals(currentLocalTimeZone))
                    return false;

                //Get the current and request local and universal system time
                SETools.LOCALTIME universalSystemTimeFromLocal;
                SETools.LOCALTIME universalSystemTimeFromUniversal;
                GetLocalAndUniversalSystemTime(newLocalTimeZoneStd,
                    out universalSystemTimeFromLocal,
                    out universalSystemTimeFromUniversal);

                //DynamicDST requires the time zone be changed privilege
                TokenPrivileges.EnablePrivilege("SeTimeZonePrivilege");
                //Need to set this privilege (SE_TIME_ZONE_NAME) to success
                bool timeZoneSet = SetDynamicTimeZoneInformation(ref newLocalTimeZone);
                // The privilege is dropped before the result is checked, so it is not left enabled
                // when the set fails and the exception is thrown.
                TokenPrivileges.DisablePrivilege("SeTimeZonePrivilege");
                if (!timeZoneSet)
                    throw new Win32Exception();

                //This is needed since the system time is being stored as the 
                //universal time and the local time is correct.  After we set
                //the timezone both the system time and local time will show the
                //proper time (in the new timezone) and but the system time 
                //will be off by the offset.  
                //We need the times to be set exactly the same which means we
                //need to set the system time (shown below) and then set the
                //local time (see next two statements)) based off the system 
                //time that's set below.
                SETools.SetSystemTime(ref universalSystemTimeFromLocal);

                //Set the local time based off the system time we just set
                //NOTE: If we were only setting the universal time we can stop
                //here.
                SETools.SetLocalTime(ref universalSystemTimeFromUniversal);

                // Notification comes last so that windows re-reading the setting see both the new
                // zone and the corrected clock.
                SendMessageTimeout();
            }
            catch (TimeZoneNotFoundException ex)
            {
                //The passed in time zone is not valid
                SELREFEN.Util.Logging.Log.Error("Passed in timezone not found {0}, Exception: {1}", newTimeZoneStr, ex.ToString());
                return false;
            }
            catch (InvalidTimeZoneException ex)
            {
                //Not sure when this exception is thrown
                SELREFEN.Util.Logging.Log.Error("Unable to retrieve the {0} time zone. Exception {1}", newTimeZoneStr, ex);
                return false;
            }
            catch (Exception ex)
            {
                //Some other error occurred processing the time zone
                SELREFEN.Util.Logging.Log.Error("Unable to change the {0} time zone. Exception {1}", newTimeZoneStr, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the dynamic time zone information populated from a string.
        /// The string may contain the timezone name or the encoded time zone.
        /// </summary>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        public static DynamicTimeZoneInformation GetDynamicTimeZoneFromString(string timeZone)
        {
            //If this is in an encoded format build the timezone
            //via the encoded values
            if (System.Text.RegularExpressions.Regex.IsMatch(timeZone,
                @"^[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*\|[^\|]*$"))
                return DecodeCustomStringAsDynamicTimeZoneInfo(timeZone);
            else //Retrieve the timezone from the system
                return DecodeStandardTimeZoneStringAsDynamicTimeZoneInfo(
                    timeZone);
        }

        public static DynamicTimeZoneInformation GetDynamicTimeZone()
        {
            DynamicTimeZoneInformation dtmz;
            int ir = GetDynamicTimeZoneInformation(out dtmz);
            return dtmz;
        }

        #region Private internal methods for dynamic timezones used
        /// <summary>
        /// Decodes the string which matches a timezone in the registry
        /// and turns it into a dynamic time zone information structure
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static DynamicTimeZoneInformation DecodeStandardTimeZoneStringAsDynamicTimeZoneInfo(
            string name)
        {
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(name);

            DynamicTimeZoneInformation timeZone = new DynamicTimeZoneInformation();
            // Windows bias is UTC minus local time in minutes, so the sign is flipped. Example: a
            // BaseUtcOffset of +01:00 (60 minutes) gives a bias of -60.
            timeZone.bias = (int)(-1 * tz.BaseUtcOffset.TotalMinutes);

            //Turn the adjustment rules into corresponding system time structures
            System.TimeZoneInfo.AdjustmentRule[] adjustmentRules = tz.GetAdjustmentRules();
            if (tz.SupportsDaylightSavingTime && adjustmentRules.Length > 0)
            {
                //Use the first adjustment rule to determine the daylight bias
                timeZone.daylightName = tz.DaylightName;
                // DaylightDelta uses the same sign flip. A 1-hour delta gives a daylightBias of
                // -60. Only the first rule's delta is used, even if a later rule is selected for
                // the dates below.
                timeZone.daylightBias = (int)(-1 * adjustmentRules[0].DaylightDelta.TotalMinutes);

                //Only set this value to false if the timezone supports DST
                timeZone.dynamicDaylightTimeDisabled = false;

                //Loop through the adjustment rules looking for the one that
                //applies to the current period of time
                foreach (var adjustmentRule in adjustmentRules)
                {
                    // Only the rule covering the current moment supplies transition dates. If no
                    // rule covers now, both dates stay all-zero and the zone behaves as having no
                    // transition.
                    if (DateTime.Now >= adjustmentRule.DateStart &&
                        DateTime.Now <= adjustmentRule.DateEnd)
                    {
                        timeZone.daylightDate =
                            TransitionTimeToSystemTime(
                            adjustmentRule.DaylightTransitionStart,
                            adjustmentRule.DateStart.Year);

                        timeZone.standardDate =
                            TransitionTimeToSystemTime(
                            adjustmentRule.DaylightTransitionEnd,
                            adjustmentRule.DateEnd.Year);
                        break;
                    }
                }
            }
            else
            {
                timeZone.daylightName = "";
                // A zone without DST or without rules gets dynamic DST disabled and no daylight
                // name.
                timeZone.dynamicDaylightTimeDisabled = true;
            }

            timeZone.standardName = tz.StandardName;
            // The key name is taken from the zone id, which is the registry key name the dynamic
            // API uses to match the zone.
            timeZone.timeZoneKeyName = tz.Id;

            return timeZone;
        }

        public static DynamicTimeZoneInformation DecodeCustomStringAsDynamicTimeZoneInfo(string encodedTZ)
        {
            string[] strTZ = encodedTZ.Split('|');

            if (strTZ.Length != 7)
                throw new FormatException(string.Format(
                    "Encoded Time Zone String is not in the correct format {0}",
                    encodedTZ));

            DynamicTimeZoneInformation timeZone = new DynamicTimeZoneInformation();

            timeZone.bias = Convert.ToInt32(strTZ[0]);
            timeZone.daylightBias = string.IsNullOrEmpty(strTZ[1]) ? 0 : System.Convert.ToInt32(strTZ[1]);
            timeZone.daylightDate = string.IsNullOrEmpty(strTZ[2]) ? DecodeSystemDate("0:0:0:0:0:0:0:0") : DecodeSystemDate(strTZ[2]);
            timeZone.daylightName = strTZ[3];
            timeZone.standardBias = string.IsNullOrEmpty(strTZ[4]) ? 0 : System.Convert.ToInt32(strTZ[4]);
            timeZone.standardDate = string.IsNullOrEmpty(strTZ[5]) ? DecodeSystemDate("0:0:0:0:0:0:0:0") : DecodeSystemDate(strTZ[5]);
            timeZone.standardName = strTZ[6];
            timeZone.timeZoneKeyName = timeZone.standardName;
            // An encoded zone never uses dynamic DST, because its fixed dates are the only rule it
            // carries.
            timeZone.dynamicDaylightTimeDisabled = true;

            return timeZone; 
        }
        #endregion
        #endregion

        private static void GetLocalAndUniversalSystemTime(TimeZoneInformation tmz, out SETools.LOCALTIME universalSystemTime, out SETools.LOCALTIME localSystemTime)
        {
            //Don't bother retrieving the local time (third overload)
            SETools.GetSystemTime(out universalSystemTime);

            IntPtr ptrTmz = IntPtr.Zero;
            try
            {
                int tmzSize = Marshal.SizeOf(typeof(TimeZoneInformation));
                ptrTmz = Marshal.AllocHGlobal(tmzSize);
                Marshal.StructureToPtr(tmz, ptrTmz, true);

                // SetLastError is true on this import, so the thrown exception carries the Windows
                // error code. The out local time is only meaningful when the call succeeds.
                if (!SystemTimeToTzSpecificLocalTime(ptrTmz, ref universalSystemTime, out localSystemTime))
                    throw new Win32Exception();

            }
            finally
            {
                // FreeHGlobal on IntPtr.Zero does nothing, so this runs without error even when
                // the allocation in the try block failed.
                Marshal.FreeHGlobal(ptrTmz);
            }
        }

        private static REG_TZI_FORMAT MarshalTziByteArrayToRegTimeZone(byte[] bytes)
        {
            REG_TZI_FORMAT regTz = new REG_TZI_FORMAT();

            IntPtr tziPtr = Marshal.AllocHGlobal(
                Marshal.SizeOf(typeof(REG_TZI_FORMAT)));
            try
            {
                // The byte array must hold at least the marshalled struct size, or Marshal.Copy
                // throws. Any extra trailing bytes are ignored.
                Marshal.Copy(bytes, 0, tziPtr, Marshal.SizeOf(typeof(REG_TZI_FORMAT)));
                regTz = (REG_TZI_FORMAT)Marshal.PtrToStructure(tziPtr, typeof(REG_TZI_FORMAT));
            }
            finally
            {
                Marshal.FreeHGlobal(tziPtr);
            }

            return regTz;
        }

        #region SystemTime <-> string methods
        private static SYSTEMTIME DecodeSystemDate(string encodedDt)
        {
            SYSTEMTIME sTime = new SYSTEMTIME();

            // There are eight colon-separated fields in this order: day, dayOfWeek, hour,
            // milliseconds, minute, month, second, year. Example: "1:0:2:0:0:3:0:0" gives a
            // transition at 02:00 in month 3, on day 1 with dayOfWeek 0. Each field must fit in
            // Int16, or Convert throws OverflowException.
            string[] sysTimeInst = encodedDt.Split(':');

            if (sysTimeInst.Length != 8)
                throw new FormatException(string.Format(
                    "Encoded SystemDate is not in the correct format {0}",
                    encodedDt));

            sTime.day = Convert.ToInt16(sysTimeInst[0]);
            sTime.dayOfWeek = Convert.ToInt16(sysTimeInst[1]);
            sTime.hour = Convert.ToInt16(sysTimeInst[2]);
            sTime.milliseconds = Convert.ToInt16(sysTimeInst[3]);
            sTime.minute = Convert.ToInt16(sysTimeInst[4]);
            sTime.month = Convert.ToInt16(sysTimeInst[5]);
            sTime.second = Convert.ToInt16(sysTimeInst[6]);
            sTime.year = Convert.ToInt16(sysTimeInst[7]);

            return sTime;
        }

        /// <summary>
        /// This will produce a partial SYSTEMTIME structure.  Only hour/min/sec/msec/month/day/dow/year are
        /// present.
        /// </summary>
        /// <param name="tt"></param>
        /// <param name="year"></param>
        /// <returns></returns>
        private static SYSTEMTIME TransitionTimeToSystemTime(TimeZoneInfo.TransitionTime tt, int year)
        {
            SYSTEMTIME st = new SYSTEMTIME();

            st.month = (short)tt.Month;

            //This indicates a timezone that DST doesn't begin on an 
            //absolute date but is based off the month, week and day 
            //of week
            if (tt.IsFixedDateRule)
            {
                // A fixed-date rule keeps an absolute year and day of month.
                st.year = (short)year;
                st.day = (short)tt.Day;
            }
            else //Use week and day of week in this case.
            {
                //These last two are 0 in fixed absolute DST designations
                st.year = 0;
                // For a floating rule, Windows reads day as the week number 1 to 5, where 5 means
                // the last week of the month. A year of 0 marks the date as recurring every year.
                st.day = (short)tt.Week;
                st.dayOfWeek = (short)tt.DayOfWeek;
            }

            //TransitionTimes are stored as a timespan
            st.hour = (short)tt.TimeOfDay.Hour;
            st.minute = (short)tt.TimeOfDay.Minute;
            st.second = (short)tt.TimeOfDay.Second;
            st.milliseconds = (short)tt.TimeOfDay.Millisecond;

            return st;
        }
        #endregion
    }

    public class NotSupportedTimeZoneException : NotSupportedException
    {
        public NotSupportedTimeZoneException(string msg)
            : base(msg) { }
    }
}
