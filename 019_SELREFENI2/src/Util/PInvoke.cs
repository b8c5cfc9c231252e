using System.Runtime.InteropServices;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Contains the layout of the TIME_ZONE_INFORMATION structure defined in the 
    /// Windows API and used by the SetTimeZoneInfomation Function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TimeZoneInformation
    {
        /// <summary>
        /// Bias values are in minutes, and UTC equals local time plus bias.
        /// </summary>
        public int bias;
        /// <summary>
        /// ByValTStr with SizeConst 32 marshals a fixed 32-char inline buffer, including the
        /// terminating null, so longer names are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string standardName;
        public SYSTEMTIME standardDate;
        public int standardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string daylightName;
        public SYSTEMTIME daylightDate;
        public int daylightBias;
    }

    /// <summary>
    /// Contains the layout of the TIME_ZONE_INFORMATION structure defined in the 
    /// Windows API and used by the GetTimeZoneInfomationForYear function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct REG_TZI_FORMAT
    {
        /// <summary>
        /// Field order follows the registry TZI binary layout (three biases, then two dates), not
        /// TIME_ZONE_INFORMATION order.
        /// </summary>
        public int bias;
        public int standardBias;
        public int daylightBias;
        public SYSTEMTIME standardDate;
        public SYSTEMTIME daylightDate;
    }

    /// <summary>
    /// Contains the layout of the DYNAMIC_TIME_ZONE_INFORMATION structure defined in the 
    /// Windows API and uses by the GetDynamicTimeZoneInformation Function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DynamicTimeZoneInformation
    {
        public int bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string standardName;
        public SYSTEMTIME standardDate;
        public int standardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string daylightName;
        public SYSTEMTIME daylightDate;
        public int daylightBias;
        /// <summary>
        /// Key name is a fixed 128-char inline buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string timeZoneKeyName;
        /// <summary>
        /// The default bool marshals as a 4-byte Win32 BOOL, matching the native BOOLEAN only if
        /// handled; keep the layout unchanged.
        /// </summary>
        public bool dynamicDaylightTimeDisabled;
    }

    /// <summary>
    /// Contains the layout of the SYSTEMTIME structure defined in the windows API
    /// </summary>
    public struct SYSTEMTIME
    {
        /// <summary>
        /// Eight 16-bit fields in this exact order form the 16-byte native SYSTEMTIME, and default
        /// sequential layout keeps it.
        /// </summary>
        public short year;
        public short month;
        public short dayOfWeek;
        public short day;
        public short hour;
        public short minute;
        public short second;
        public short milliseconds;
    }
}
