/*
 * Windows service installer run by the install framework through the RunInstaller attribute. The
 * constructor chains three child installers: the service process under LocalSystem, the
 * automatic-start service, and a performance counter category. It also hooks AfterInstall, which
 * can open a configuration dialog depending on install context parameters. Progress is written to
 * the Application event log, and any failure while building the installers is rethrown as an
 * InstallException. A separate Win32 helper can rewrite the installed service's type to allow
 * desktop interaction.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;
using System.Windows.Forms;

using SELREFEN.I2.Util;
using SELREFEN.Util;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// Summary description for ProjectInstaller.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Dispose releases this container only when it is non-null.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Set to LocalSystem in InitializeComponent, so the null username and password are never
        /// used to prompt for an account.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        /// <summary>
        /// Created in the constructor rather than in InitializeComponent, so it joins Installers
        /// after the process and service installers.
        /// </summary>
        private System.Diagnostics.PerformanceCounterInstaller performanceCounterInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose (disposing);
        }

        /// <summary>
        /// The ServiceName set here is the name SetInteractiveFlag opens directly, so the two
        /// strings must stay identical.
        /// </summary>
        void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "Manages all the I2 processes";
            this.serviceInstaller.DisplayName = "SELREFEN I2 Service";
            this.serviceInstaller.ServiceName = "TWCI2Service";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

        /// <summary>
        /// InitializeComponent runs first so Installers already holds the process and service
        /// installers when the counter installer is appended. "Exit ProjectInstaller" is logged
        /// only when no exception occurs, because the catch always rethrows.
        /// </summary>
        public ProjectInstaller()
        {
            WriteEventLog("Entered ProjectInstaller");

            try
            {
                InitializeComponent();

                this.AfterInstall += new System.Configuration.Install.InstallEventHandler(ProjectInstaller_AfterInstall);

                this.performanceCounterInstaller = new System.Diagnostics.PerformanceCounterInstaller();
                this.performanceCounterInstaller.CategoryHelp = "SELREFEN I2 Performance Monitoring Counters";
                // The category name and every counter name come from Config, so monitoring code
                // must read the same constants to find these counters.
                this.performanceCounterInstaller.CategoryName = SELREFEN.I2.Util.Config.PerfCtI2ClientCategory;
                // SingleInstance means each counter is a single value with no per-instance names.
                this.performanceCounterInstaller.CategoryType = System.Diagnostics.PerformanceCounterCategoryType.SingleInstance;
                // The first three counters share one format template, filled with "Routine",
                // "Priority" and "OutOfBand" to give three names. ElapsedTime counters report time
                // since a stored timestamp, and the last two NumberOfItems32 counters hold plain
                // integer values.
                this.performanceCounterInstaller.Counters.AddRange(new System.Diagnostics.CounterCreationData[] {
                new System.Diagnostics.CounterCreationData(string.Format(SELREFEN.I2.Util.Config.PerfCtLastMsgIngesterPacketReceived, "Routine"), "The amount of elapsed time since the I2 Client successfully received Routine Packet.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(string.Format(SELREFEN.I2.Util.Config.PerfCtLastMsgIngesterPacketReceived, "Priority"), "The amount of elapsed time since the I2 Client successfully received Priority Packet.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(string.Format(SELREFEN.I2.Util.Config.PerfCtLastMsgIngesterPacketReceived, "OutOfBand"), "The amount of elapsed time since the I2 Client successfully received Priority Packet.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistLoadReceived, "The amount of elapsed time since the I2 Client received Playlist Run trigger.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistBuildSuccessLDL, "The amount of elapsed time since the I2 Client successfully generated LDL playlist.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistBuildSuccessSidebar, "The amount of elapsed time since the I2 Client successfully generated Sidebar playlist.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistBuildSuccessLOT8, "The amount of elapsed time since the I2 Client successfully generated LOT8 playlist.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistBuildSuccessMisc, "The amount of elapsed time since the I2 Client successfully generated Misc playlist.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtLastPlaylistRunReceived, "The amount of elapsed time since the I2 Client received Playlist Run trigger.", System.Diagnostics.PerformanceCounterType.ElapsedTime),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtIRDEbNo, "The amount of IRD Ebno.", System.Diagnostics.PerformanceCounterType.NumberOfItems32),
                new System.Diagnostics.CounterCreationData(SELREFEN.I2.Util.Config.PerfCtIRDSignalQuality, "The amount of IRD Signal Quality.", System.Diagnostics.PerformanceCounterType.NumberOfItems32)
                });

                // As a child installer, the category is created during install and removed during
                // uninstall together with the service.
                this.Installers.Add(this.performanceCounterInstaller);

                WriteEventLog("Perf counters done");
            }
            catch (Exception ex)
            {
                // Wrapping the exception makes the install run report failure instead of
                // registering a partly built service.
                throw new InstallException("Failed to install I2Service ", ex);
            }
            WriteEventLog("Exit ProjectInstaller");
        }

        /// <summary>
        /// Creates the event source in the Application log on first use. It swallows every
        /// exception, so a logging failure never interrupts installation.
        /// </summary>
        static private void WriteEventLog(string sEvent)
        {
            try
            {
                string sSource = "I2Service Custom Installer";
                string sLog = "Application";

                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }

                EventLog.WriteEntry(sSource, sEvent);
            }
            catch
            {
            }
        }


        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            WriteEventLog("Entered AfterIstall");

            // All three context parameters must be present; if any is missing, the dialog is
            // skipped without a message.
            if (Context.Parameters.ContainsKey("installType") == true
                && Context.Parameters.ContainsKey("targetDir") == true
                && Context.Parameters.ContainsKey("uILevel") == true)
            {
                WriteEventLog(string.Format("installType {0}, uILevel {1}", Context.Parameters["installType"], Context.Parameters["uILevel"]));
                // Both comparisons are exact string matches, so only the values "1" and "5" open
                // the dialog.
                if (Context.Parameters["installType"] == "1" && Context.Parameters["uILevel"] == "5")
                {
                    MulticastConfig dlg = new MulticastConfig();
                    // TargetDir is set before ShowDialog, which blocks the AfterInstall handler
                    // until the dialog closes.
                    dlg.TargetDir = Context.Parameters["targetDir"];
                    dlg.ShowDialog();
                }
            }

            WriteEventLog("Exited AfterIstall");
        }

        /// <summary>
        /// Opens the service control manager, locks its database, opens the service by name, reads
        /// its current configuration and rewrites its type as own-process plus interactive. Handles
        /// are held as ints, and any value below 1 is treated as a failure and thrown as an
        /// exception.
        /// </summary>
        private static void SetInteractiveFlag()
        {
            int schSCManager = 0;
            int schService = 0;
            int plock = 0;

            try
            {
                schSCManager = Win32Svc.OpenSCManagerA(null, null,
                    Win32Svc.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);

                if (schSCManager < 1)
                {
                    throw new Exception("Unable to open the Services Manager.");
                }

                // The lock is held for the whole configuration change and released in the finally
                // block.
                plock = Win32Svc.LockServiceDatabase(schSCManager);
                if (plock < 1)
                {
                    throw new Exception("Unable to lock the Services Manager.");
                }

                schService = Win32Svc.OpenServiceA(schSCManager, "TWCI2Service",
                    Win32Svc.ACCESS_TYPE.SERVICE_ALL_ACCESS);
                if (schService < 1)
                {
                    throw new Exception("Unable to open the Service for modification.");
                }

                uint dwBytesNeeded = 0;
                // A fixed 4096-byte unmanaged buffer receives the raw QUERY_SERVICE_CONFIG data.
                IntPtr pTemp = Marshal.AllocHGlobal(4096);
                IntPtr hService = new IntPtr(schService);
                Win32Svc.QueryServiceConfig(hService, pTemp, 4096, out dwBytesNeeded);

                Win32Svc.QUERY_SERVICE_CONFIG oldCfg = new Win32Svc.QUERY_SERVICE_CONFIG();
                // The structure is copied into a managed object before the buffer is freed, so
                // lpBinaryPathName is still readable afterwards.
                Marshal.PtrToStructure(pTemp, oldCfg);
                Marshal.FreeHGlobal(pTemp);

                // The -1 values for start type and error control, and the nulls that follow, leave
                // those settings unchanged. The existing binary path is passed back so that only
                // the service type changes.
                Win32Svc.ChangeServiceConfigA(schService,
                    Win32Svc.ServiceType.SERVICE_WIN32_OWN_PROCESS | Win32Svc.ServiceType.SERVICE_INTERACTIVE_PROCESS,
                    -1,
                    -1,
                    oldCfg.lpBinaryPathName,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null);
            }
            finally
            {
                Marshal.FreeHGlobal(IntPtr.Zero);
                // Cleanup runs in reverse order of acquisition: service handle, then database
                // lock, then manager handle. Each step runs only if that resource was obtained.
                if (schService > 0)
                {
                    Win32Svc.CloseServiceHandle(schService);
                }
                if (plock > 0)
                {
                    Win32Svc.UnlockServiceDatabase(plock);
                }
                if (schSCManager != 0)
                {
                    Win32Svc.CloseServiceHandle(schSCManager);
                }
            }
        }

    }
}
