using System;
using System.IO;
using System.Threading;
using SELREFEN.Util.Logging;
using Config = SELREFEN.I2.Util.Config;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// The process monitor of the I2 applications: its config and schema are in Config.ConfigRoot
    /// (full paths: the schema would be looked up in the program folder otherwise).
    /// Once a day it restarts the applications that have run their days (RestartProcessesIfDue).
    /// </summary>
    public class I2ProcessMonitor : SELREFEN.ProcessMonitor.Monitor
    {
        const int MillisecondsPerDay = 24 * 60 * 60 * 1000;

        private Timer dailyRestart;

        public I2ProcessMonitor(RestartMachine restartMachine)
            : base(restartMachine)
        {
        }

        protected override string ConfigPath { get { return Path.GetFullPath(Path.Combine(Config.ConfigRoot, "ProcessMonitorConfig.xml")); } }
        protected override string ConfigSchemaPath { get { return Path.GetFullPath(Path.Combine(Config.ConfigRoot, "ProcessMonitorConfig.xsd")); } }
        protected override string PersistentDataPath { get { return Path.GetFullPath(Path.Combine(Config.ConfigRoot, "ProcessMonitorPersistentData.xml")); } }

        public override void Start()
        {
            base.Start();
            dailyRestart = new Timer(RestartProcessesIfDue, null, MillisecondsPerDay, MillisecondsPerDay);
        }

        public override void Stop()
        {
            dailyRestart.Dispose();
            base.Stop();
        }

        private void RestartProcessesIfDue(object state)
        {
            try
            {
                RestartProcessesIfDue();
            }
            catch (Exception e)
            {
                Log.Error("Daily restart failed: {0}", e);
            }
        }
    }
}
