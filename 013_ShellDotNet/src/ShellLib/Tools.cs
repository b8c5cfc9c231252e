using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShellLib
{
    public static class Tools
    {
        private const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
        private const uint SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        /// <summary>
        /// Turns the screen saver's idle timeout on, which Windows leaves off when its own shell does
        /// not run. Windows only: elsewhere there is nothing to turn on.
        /// </summary>
        public static void EnableTimeout()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, SPIF_SENDCHANGE);
            }
        }

        /// <summary>
        /// Asks the OS through its shutdown command to reboot (or else to shut down) now; true when
        /// the command accepted it.
        /// </summary>
        public static bool ShutdownAndReboot(bool reboot)
        {
            var startInfo = new ProcessStartInfo("shutdown.exe", (reboot ? "/r" : "/s") + " /t 0");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process shutdown = Process.Start(startInfo))
            {
                shutdown.WaitForExit();
                return shutdown.ExitCode == 0;
            }
        }
    }
}
