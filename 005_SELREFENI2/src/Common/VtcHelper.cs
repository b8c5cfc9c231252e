using System;
using SELREFEN.Util.Logging;
using SELREFEN.Tsii;

namespace SELREFEN.I2.Common
{
    /// <summary>
    /// Utility class for VideoTimeCode.
    /// </summary>
    public static class VtcHelper
    {
        /// <summary>
        /// Convert VideoTimeCode to readible HH:MM:SS.FF string.
        /// </summary>
        /// <param name="vtc">TsiiVTC object.</param>
        /// <returns>TsiiVTC string.</returns>
        public static string VtcToString(VideoTimeCode vtc)
        {
            // Each field is padded to two digits, so 9 h 5 m 3 s frame 7 gives "09:05:03.07".
            // Values above 99 print in full.
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", vtc.hour, vtc.minute, vtc.second, vtc.frame);
        }
    }
}
