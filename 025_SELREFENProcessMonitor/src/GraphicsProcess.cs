using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SELREFEN.ProcessMonitor
{
    /// <summary>
    /// A program the monitor starts from the start info that CreateStartInfo gives (in the
    /// monitor's working folder), adopts when it already runs, and stops by closing its main
    /// window. Subclasses give their own start info.
    /// </summary>
    public class GraphicsProcess : IProcess
    {
        private Process process;
        private DateTime startTime;

        public GraphicsProcess()
        {
        }

        public GraphicsProcess(string fileName, string arguments)
        {
            FileName = fileName;
            Arguments = arguments;
        }

        public string FileName { get; set; }
        public string Arguments { get; set; }
        public bool HideWindow { get; set; }

        public int StartupMode { get; set; }
        public string Name { get; set; }
        public String RemotingAddress { get; set; }

        public event EventHandler Exited;

        public bool Running { get { return process != null && !process.HasExited; } }

        public TimeSpan Uptime { get { return Running ? DateTime.Now - startTime : TimeSpan.Zero; } }

        protected int Id { get { return process.Id; } }

        protected virtual ProcessStartInfo CreateStartInfo()
        {
            ProcessStartInfo psi = new ProcessStartInfo(FileName, Arguments);
            psi.UseShellExecute = false;
            return psi;
        }

        public virtual void Start()
        {
            ProcessStartInfo psi = CreateStartInfo();
            if (HideWindow)
            {
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            Watch(Process.Start(psi), DateTime.Now);
        }

        public virtual void Stop()
        {
            if (Running)
            {
                process.CloseMainWindow();
            }
        }

        public void Kill()
        {
            if (Running)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Adopts a running instance of the program: on Windows one with the program's name; under
        /// Mono on Linux, where every managed program is named after mono, one with the program's
        /// path in its command line.
        /// </summary>
        public virtual bool Attach()
        {
            string fileName = Path.GetFullPath(FileName ?? CreateStartInfo().FileName);
            foreach (Process candidate in Process.GetProcesses())
            {
                try
                {
                    bool found = (Environment.OSVersion.Platform == PlatformID.Unix)
                        ? File.ReadAllText("/proc/" + candidate.Id + "/cmdline").Split('\0').Where(Path.IsPathRooted).Select(Path.GetFullPath).Contains(fileName)
                        : String.Equals(candidate.ProcessName, Path.GetFileNameWithoutExtension(fileName), StringComparison.OrdinalIgnoreCase);
                    if (found && !candidate.HasExited)
                    {
                        Watch(candidate, candidate.StartTime);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // gone meanwhile or not ours to read
                }
            }
            return false;
        }

        private void Watch(Process process, DateTime startTime)
        {
            this.process = process;
            this.startTime = startTime;
            process.EnableRaisingEvents = true;
            process.Exited += Process_Exited;
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            EventHandler handler = Exited;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
