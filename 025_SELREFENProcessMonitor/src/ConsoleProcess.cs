using System;
using System.Diagnostics;
using System.IO;
using SELREFEN.ProcessMonitor.Stop;

namespace SELREFEN.ProcessMonitor
{
    /// <summary>
    /// A console application, stopped with Ctrl+C (SELREFEN.ProcessMonitor.Stop). On Linux a .exe
    /// is run by Mono: "mono &lt;exe&gt; &lt;arguments&gt;" with MONO_IOMAP=all.
    /// </summary>
    public class ConsoleProcess : GraphicsProcess
    {
        public ConsoleProcess(string fileName, string arguments)
            : base(fileName, arguments)
        {
        }

        protected override ProcessStartInfo CreateStartInfo()
        {
            ProcessStartInfo psi = base.CreateStartInfo();
            if (Environment.OSVersion.Platform == PlatformID.Unix && FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // mono starts even when the program is missing: fail here as Windows would
                if (!File.Exists(FileName))
                {
                    throw new FileNotFoundException("No such program", FileName);
                }
                psi.FileName = "mono";
                psi.Arguments = "\"" + Path.GetFullPath(FileName) + "\" " + Arguments;
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            }
            return psi;
        }

        public override void Stop()
        {
            if (Running)
            {
                StopProcess.Stop(Id);
            }
        }
    }
}
