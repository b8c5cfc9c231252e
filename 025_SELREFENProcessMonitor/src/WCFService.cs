using System;
using System.Globalization;

namespace SELREFEN.ProcessMonitor
{
    /// <summary>
    /// The II2Process service that the monitor hosts for itself (Config.ProcessMonitorWCFPort).
    /// </summary>
    public class WCFService : II2Process
    {
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Refreshes the culture and time zone data and restarts the applications with it.
        /// </summary>
        public void SendRefreshCachedCultureInfo()
        {
            Monitor.Instance.SendRefreshCachedCultureInfo();
        }

        public void ReceiveRefreshCachedCultureInfo()
        {
            CultureInfo.CurrentCulture.ClearCachedData();
            TimeZoneInfo.ClearCachedData();
        }
    }
}
