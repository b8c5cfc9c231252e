using System;
using System.Diagnostics;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util
{
    /// <summary>
    /// Asks the operating system to restart the machine through its shutdown command.
    /// </summary>
    public static class Shutdown
    {
        /// <summary>
        /// Returns true when the command accepted the request, false when it failed or is missing.
        /// </summary>
        public static bool ShutdownAndReboot()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("shutdown.exe", "/r /t 0");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error running shutdown.exe: {0}", ex.Message);
                return false;
            }
        }
    }
}
