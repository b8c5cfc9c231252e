using System;
using System.Runtime.InteropServices;

namespace ShellLib
{
    /// <summary>
    /// The Windows window calls of the shell (user32: Windows only).
    /// </summary>
    public static class Win32
    {
        public static bool Is64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
