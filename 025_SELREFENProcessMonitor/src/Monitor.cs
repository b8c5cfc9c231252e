/*
 * Supervises a configured set of child processes: it starts the applications of the current
 * service mode, watches them on a background thread, restarts them after configured delays, and
 * pings them over net.tcp WCF. When processes keep failing, it falls back to lower service modes
 * or reboots the machine. A state machine (Stopped, StartingServiceMode, WaitingForProcessUptime,
 * Running), guarded by the `locked` object, drives the watch thread. StartProcesses launches that
 * thread, and Process_Exited, DegradeOnceOrReboot and the thread itself move the state and set
 * checkEvent to wake it early. The service mode index and the reboot flag live in PersistentData,
 * which is written to disk before a reboot and read back, then deleted, on construction. The
 * constructor also starts a WCF host, and the static Instance exposes the last constructed
 * monitor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using System.Linq.Expressions;
using SELREFEN.Util;
using EventHandler = System.EventHandler;

namespace SELREFEN.ProcessMonitor
{
    /// <summary>
    /// Base for concrete monitors, which supply the config, schema and persistent-data paths; Start
    /// and Stop add process supervision to the task lifecycle.
    /// </summary>
    public abstract class Monitor : AbstractTask
    {
        /// <summary>
        /// 86400, used to turn a whole-day restart limit into seconds for comparison with a process
        /// uptime.
        /// </summary>
        const int SecondsPerDay = 24 * 60 * 60;

        /// <summary>
        /// Assigned by the constructor after the WCF host is started, so the host can be running
        /// briefly before Instance returns this monitor.
        /// </summary>
        private static Monitor instance;

        /// <summary>
        /// Owns the WCF host task; Stop ends it with StopAllTasks before stopping the child
        /// processes.
        /// </summary>
        private TaskManager taskManager = new TaskManager();

        public delegate void RestartMachine();

        /// <summary>
        /// Stopped means no watch thread should act, StartingServiceMode launches the mode's
        /// applications, WaitingForProcessUptime restarts dead ones until all have run past
        /// StartupDuration, and Running checks liveness and pings.
        /// </summary>
        public enum State { Stopped = 0, StartingServiceMode, WaitingForProcessUptime, Running }

        /// <summary>
        /// Wraps one IProcess with restart bookkeeping: whether it is still in its startup phase,
        /// whether a delayed restart is scheduled and when, and how many restarts failed during
        /// startup.
        /// </summary>
        private class MonitoredProcess
        {
            IProcess process;
            /// <summary>
            /// Counts restarts made while the process was still starting; it indexes RestartDelay
            /// and is compared with RestartAttempts, and Start or a finished startup resets it to
            /// 0.
            /// </summary>
            int restartCount;
            /// <summary>
            /// True from any start until CheckUptime sees that the process has run at least the
            /// startup duration.
            /// </summary>
            bool starting;
            /// <summary>
            /// True while the watch thread has scheduled a restart at startAt and is waiting for
            /// that moment.
            /// </summary>
            bool waiting;
            DateTime startAt;
            /// <summary>
            /// -1 means no per-application value, so RestartProcessesIfDue falls back to
            /// config.AppRestartAfterDays.
            /// </summary>
            int restartAfterDays;
            /// <summary>
            /// Kept only so that the previous factory can be aborted when GetProcessProxy builds
            /// the next one.
            /// </summary>
            ChannelFactory<II2Process> channelFactory;

            /// <summary>
            /// Configures the given IProcess (startup mode, name, remoting address) but does not
            /// start it; the wrapper begins in the starting state with a zero restart count.
            /// </summary>
            public MonitoredProcess(String name, IProcess process, String remotingAddress, int startupMode = 0)
            {
                process.StartupMode = startupMode;
                ////Set all these flags to a known state
                restartCount = 0;
                starting = true;
                startAt = System.DateTime.Now;
                waiting = false;
                //Setup a new process
                this.process = process;
                this.process.Name = name;
                this.process.RemotingAddress = remotingAddress;
                restartAfterDays = -1;
            }

            public string Name { get { return process.Name; } }
            public int RestartCount { get { return restartCount; } }
            //If the process is waiting to restart or isn't running...
            public bool Started { get { return !waiting && !starting && Running; } }
            /// <summary>
            /// Started, above, needs the process running with neither a pending delayed restart nor
            /// an unfinished startup phase; DidAllProcessStart relies on it.
            /// </summary>
            public bool Starting { get { return starting; } }
            public bool Waiting { get { return waiting; } set { waiting = value; } }
            public DateTime StartAt { get { return startAt; } set { startAt = value; } }

            public bool Running { get { return process.Running; } }
            public TimeSpan Uptime { get { return process.Uptime; } }

            /// <summary>
            /// Raised by PingProcess on each failed ping and reset to 0 on a successful one;
            /// multiples of MaxFailedPingCount trigger restart, kill or reboot.
            /// </summary>
            public int FailedPingCount { get; set; }

            public int RestartAfterDays
            {
                get { return restartAfterDays; }
                set { restartAfterDays = value; }
            }

            /// <summary>
            /// startupDuration is compared with the uptime in milliseconds; for example, with 30000
            /// and an uptime of 31 s the difference is -1000, below 0.001, so the startup phase
            /// ends and restartCount returns to 0. A process that is not running is left unchanged.
            /// </summary>
            public void CheckUptime(int startupDuration)
            {
                if (Running)
                {
                    double expectedSeconds = startupDuration - process.Uptime.TotalMilliseconds;
                    if (expectedSeconds < .001f)
                    { //done starting
                        waiting = false;
                        starting = false;
                        restartCount = 0;
                    }
                }
            }

            /// <summary>
            /// Used for first starts and deliberate restarts (RestartProcess,
            /// RestartProcessesIfDue, StartProcess), so it clears the failure count instead of
            /// adding to it.
            /// </summary>
            public void Start()
            { //called once at the beginning
                starting = true;
                waiting = false;
                startAt = DateTime.Now;
                restartCount = 0; //number of failed attempts
                process.Start(); //actually start
            }

            /// <summary>
            /// If the process had finished starting, this begins a new startup phase with the count
            /// unchanged at 0; if it died while still starting, restartCount grows, lengthening the
            /// next RestartDelay and nearing the RestartAttempts limit.
            /// </summary>
            public void Restart()
            { //process has stopped, restart it
                if (!starting)
                {
                    starting = true;
                }
                else
                {
                    ++restartCount; //perhaps we had a failed attempt
                }
                waiting = false; //will start now
                startAt = DateTime.Now; //start now
                Log.Info("Restarting " + Name);
                EventLogger.LogEvent(new ProcessRestartEvent(Name));
                process.Start();
            }

            /// <summary>
            /// Only asks for a graceful stop; StopProcesses waits ShutdownDuration and then kills
            /// whatever is still running.
            /// </summary>
            public void Stop()
            {
                Log.Info("Process " + process.Name + " Uptime: " + process.Uptime);
                process.Stop();
            }

            public void Kill()
            {
                process.Kill();
            }

            public bool Attach()
            {
                return process.Attach();
            }

            /// <summary>
            /// Forwards subscriptions to the wrapped IProcess, so a handler added here is called
            /// from that process's own Exited event.
            /// </summary>
            public event EventHandler Exited
            {
                add
                {
                    process.Exited += value;
                }
                remove
                {
                    process.Exited -= value;
                }
            }

            /// <summary>
            /// Returns an instance of the II2Process Proxy class which can
            /// be used to call remoting methods on this process
            /// </summary>
            /// <returns></returns>
            internal II2Process GetProcessProxy()
            {
                // No remoting address means the application has no RemotingPort; null makes
                // PingProcess return without counting a failure.
                if (String.IsNullOrEmpty(process.RemotingAddress))
                {
                    return null;
                }
                // A factory is not reused: under Mono, aborting a channel disposes its factory.
                if (channelFactory != null)
                {
                    // Aborts the factory from the previous call before a new one replaces it.
                    channelFactory.Abort();
                }
                // Each call builds a new default NetTcpBinding factory and channel; the caller is
                // expected to abort the returned channel.
                var uri = new Uri(process.RemotingAddress);
                channelFactory = new ChannelFactory<II2Process>((Binding)new NetTcpBinding(), new EndpointAddress(uri));
                Log.Debug("Created Proxy for port {0} for name {1}", process.RemotingAddress, process.Name);
                return channelFactory.CreateChannel();
            }
        }

        /// <summary>
        /// Replaced by each StartProcesses call; StopProcesses aborts it unless the stop runs on
        /// that thread.
        /// </summary>
        private Thread watchThread;
        /// <summary>
        /// Keys are every application of service mode 0, pre-filled with null by the constructor
        /// and filled in the first time StartProcess creates the wrapper; indexer lookups elsewhere
        /// throw KeyNotFoundException for names outside that list.
        /// </summary>
        private Dictionary<String, MonitoredProcess> processes;
        /// <summary>
        /// Processes started in the current run, in start order; stops walk it in pop order, so the
        /// last started stops first, and its size decides whether StartServices succeeded.
        /// </summary>
        private Stack<MonitoredProcess> processStack;

        /// <summary>
        /// Wakes the watch thread before its one-second timeout; being auto-reset, one Set releases
        /// one wait.
        /// </summary>
        private AutoResetEvent checkEvent;
        /// <summary>
        /// A single delegate instance, so the -= and += pairs around restarts act on the same
        /// subscription.
        /// </summary>
        private EventHandler processExited;
        private DateTime startTime;

        private Config config;

        /// <summary>
        /// Read and written under locked, except where the watch thread already holds the lock.
        /// </summary>
        State state;

        // true iff we already degraded service modes this process
        bool degradedThisProcess;

        // callback for restarting hardware
        RestartMachine restartMachine;
        /// <summary>
        /// Holds the service mode index and the reboot flag that must survive a machine restart.
        /// </summary>
        PersistentData persistentData;

        /// <summary>
        /// Guards state, the process table and the stack; Monitor locks are re-entrant, so nested
        /// calls such as Stop inside ShutdownAndRestartMachine do not deadlock.
        /// </summary>
        private object locked;

        /// <summary>
        /// These paths are read by the base constructor, so an override must not depend on fields
        /// the subclass constructor has yet to set.
        /// </summary>
        protected abstract String ConfigPath { get; }
        protected abstract String ConfigSchemaPath { get; }
        protected abstract String PersistentDataPath { get; }

        ////The runner for processing state changes
        private IRunner OnStateChangeRunner;
        private string wcfAddress = "net.tcp://localhost:{0}/II2Process/";
        private WCFTask wcf;

        /// <summary>
        /// Loads the config, reads the persisted state, prepares the state-change runner, starts
        /// the WCF host and registers every service-mode-0 application name; processes start only
        /// in Start.
        /// </summary>
        public Monitor(RestartMachine restartMachine)
        {
            this.restartMachine = restartMachine;

            //Initialize processes and create one of each type of IProcess
            this.processes = new Dictionary<String, MonitoredProcess>();
            this.processStack = new Stack<MonitoredProcess>();

            this.checkEvent = new AutoResetEvent(false);
            processExited = new EventHandler(Process_Exited);
            locked = new object();

            state = State.Stopped;

            degradedThisProcess = false;

            // Must come before ReadPersistentData, which checks the saved mode index against
            // config.ServiceModes.Count.
            config = SETools.DeserializeObject<Config>(ConfigPath, ConfigSchemaPath);
            try
            {
                // Any read or parse failure falls back to defaults: mode 0, not rebooted.
                persistentData = ReadPersistentData();
            }
            catch (Exception ex)
            {
                persistentData = new PersistentData();
                Log.Error("Error '{0}' reading PersistentData file, resetting to default settings", ex.Message);
            }

            //Setup a runner to execute processes when there is a change in the process state.
            Config.OnStateChangeHandler handler = config.OnStateChange;
            // Without an OnStateChange section the runner stays null and ProcessStateChangeHandler
            // does nothing.
            if (handler != null)
            {
                OnStateChangeRunner = handler.StateChangeProcess.Create();
                OnStateChangeRunner.Location = handler.StateChangeProcess.Location;
            }

            // An unlimited receive timeout keeps idle sessions on the monitor's host from being
            // closed.
            NetTcpBinding defaultBinding = new NetTcpBinding()
            {
                ReceiveTimeout = TimeSpan.MaxValue
            };
            //Initialize WCF
            wcf = new WCFTask(typeof(WCFService), typeof(II2Process), String.Format(wcfAddress, config.ProcessMonitorWCFPort), defaultBinding);
            taskManager.StartTask(wcf);

            instance = this;

            ////Create a dictionary of all the processes to run for the maximum service mode
            foreach (var process in config.ServiceModes[0].Applications)
            {
                // Add rejects duplicate names, so an application listed twice in mode 0 makes the
                // constructor throw ArgumentException.
                this.processes.Add(process.Name, null);
            }
        }

        /// <summary>
        /// StartProcesses returns once the watch thread is launched; the applications themselves
        /// are started later by that thread.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // Start processes
            StartProcesses();

            SignalStart();
        }

        /// <summary>
        /// Stops the WCF host before the child processes, then stops supervision.
        /// </summary>
        public override void Stop()
        {
            base.Stop();

            // Stop services
            taskManager.StopAllTasks();
            StopProcesses();

            SignalStop();

            // On the watch thread itself, the thread ends only after the processes are stopped.
            if (Thread.CurrentThread == watchThread)
            {
                // When Stop runs on the watch thread (reached via DegradeOnceOrReboot),
                // StopProcesses skips aborting it, so it is aborted here, after the children are
                // down.
                Thread.CurrentThread.Abort();
            }
        }

        /// <summary>
        /// A full cycle that also returns to service mode 0 and clears the degraded flag, so the
        /// next start fires PRESTART rather than PRELEVELCHANGE.
        /// </summary>
        public void RestartProcesses()
        {
            StopProcesses();
            // Gives stopped processes time to release resources before the new watch thread starts
            // them again.
            Thread.Sleep(2000);

            // Reset process-specific flags (per run of WatchThread()) before starting processes again.
            this.degradedThisProcess = false;
            this.ServiceMode = 0; // start with the highest service mode

            StartProcesses();
        }

        /// <summary>
        /// Unknown names and applications that were never created are ignored; a running process is
        /// killed, and after 2 s it is started with counters reset, all while the lock blocks the
        /// watch thread.
        /// </summary>
        public void RestartProcess(String processName)
        {
            try
            {
                System.Threading.Monitor.Enter(locked);
                if (!this.processes.ContainsKey(processName))
                {
                    return;
                }
                var process = this.processes[processName];
                if (process != null)
                {
                    if (process.Running)
                    {
                        this.KillProcess(processName);
                        Thread.Sleep(2000);
                    }
                    process.Start();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }
        }

        /// <summary>
        /// Uses the restart callback when one was given and returns true; otherwise it tries the
        /// system reboot up to six times, 2 s apart, returning false after the sixth failure, or
        /// stops the monitor on success.
        /// </summary>
        public bool ShutdownAndRestartMachine()
        {
            try
            {
                System.Threading.Monitor.Enter(locked);
                if (this.restartMachine != null)
                {
                    this.restartMachine();
                }
                else
                {
                    bool shutdown = false;
                    int attempts = 0;

                    // Attempts 1 to 5 log and wait on failure; a failure on attempt 6 exceeds 5
                    // and gives up.
                    while (!shutdown)
                    {
                        ++attempts;
                        shutdown = Shutdown.ShutdownAndReboot();
                        if (!shutdown)
                        {
                            //Let's put a hard-limit on the amount of tries it will take to reboot the
                            //box.  Otherwise we get into a situation where ProcessMonitor can't restart
                            //the box because of a permissions issue but ProcessMonitor isn't aware that 
                            //that it's not working.
                            if (attempts > 5)
                            {
                                Log.Error("Error attempting to ShutdownAndReboot - NO MORE RETRIES");
                                return false;
                            }
                            else
                            {
                                Log.Error("Error attempting to ShutdownAndReboot - attempt #" + attempts);
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                        else
                        {
                            Log.Info("Stopping processes due to successful Shutdown request");
                            Stop();
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }

            return true;
        }

        /// <summary>
        /// Returns zero for a process that was never created or is not running; a name outside
        /// service mode 0 throws KeyNotFoundException.
        /// </summary>
        public TimeSpan Uptime(String processName)
        {
            var process = this.processes[processName];
            if (process != null && process.Running)
            {
                return process.Uptime;
            }
            else
            {
                return new TimeSpan(0, 0, 0);
            }
        }

        /// <summary>
        /// Makes a process due up to two minutes early: with a one-day limit, an uptime of 23 h 58
        /// min plus 2 min reaches 86400 s and triggers the restart.
        /// </summary>
        static readonly TimeSpan RestartTimeFudgeFactor = new TimeSpan(0, 2, 0);

        /// <summary>
        /// Selects processes whose uptime has reached their day limit, stops and then kills them
        /// together, and starts each one again; it returns true only if at least one was restarted.
        /// </summary>
        public bool RestartProcessesIfDue()
        {
            try
            {
            System.Threading.Monitor.Enter(locked);
            // build a list of processes that need to be restarted
            var processesToRestart = new List<MonitoredProcess>();
            foreach (var process in this.processes.Values)
            {
                if (process != null)
                {
                    // determine how many days this application should run before being restarted
                    int restartAfterDays = (process.RestartAfterDays < 0) ? config.AppRestartAfterDays : process.RestartAfterDays;

                    // A limit below 1, including the -1 default when config.AppRestartAfterDays is
                    // also below 1, disables scheduled restarts.
                    if (restartAfterDays >= 1) // a restart is scheduled
                    {
                        TimeSpan processUptime = process.Uptime;
                        TimeSpan processUptimeAndFudge = processUptime.Add(RestartTimeFudgeFactor);
                        if (processUptimeAndFudge.TotalSeconds >= restartAfterDays * SecondsPerDay)
                        {
                            Log.Info("Stopping and restarting {0} because it has reached its maximum uptime ({1} days is greater than or equal to {2} days)",
                                       process.Name, process.Uptime.Days, restartAfterDays);
                            processesToRestart.Add(process);
                        }
                        else
                        {
                            // process is not yet ready to be restarted
                            Log.Debug("Letting {0} continue because it has not reached its maximum uptime ({1} days is less than {2} days))",
                                       process.Name, process.Uptime.Days, restartAfterDays);
                        }
                    }
                    else
                    {
                        // no restarts are scheduled, so let this process run forever
                        Log.Debug("Letting {0} continue because it has no maximum uptime", process.Name);
                    }
                    
                }
            }

            // Nothing is due, so no stop, no ShutdownDuration wait and no restart happen.
            if( processesToRestart.Count == 0 ) return false;

            // Only processes still on the stack are stopped and killed, and this overload leaves
            // them on the stack.
            this.StopProcesses(processesToRestart);

            foreach (var process in processesToRestart)
            {
                process.Start();
            }

            return true;
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }
            
        }
        
        /// <summary>
        /// Builds a status snapshot listing every service-mode-0 application, not just the active
        /// mode's, with uptime for running ones and restart details for stopped ones.
        /// </summary>
        public XmlDocument StatusDoc()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement status = doc.CreateElement("status");

            XmlElement serviceMode = doc.CreateElement("serviceMode");
            serviceMode.InnerText = CurrentServiceMode != null ? CurrentServiceMode.Name : "None";
            status.AppendChild(serviceMode);

            XmlElement processes = doc.CreateElement("processes");
            status.AppendChild(processes);

            // processes holds a key for every mode-0 application, so this lookup cannot miss; the
            // value is null for an application never created.
            foreach (Config.Application app in this.config.ServiceModes[0].Applications) //all services; not just the ones for the current mode
            {
                MonitoredProcess process = this.processes[app.Name];

                XmlElement processXml = doc.CreateElement("process");
                processXml.SetAttribute("name", app.Name);

                if (process != null && process.Running)
                {
                    processXml.SetAttribute("up", "true");
                    processXml.SetAttribute("uptime", process.Uptime.ToString());
                }
                else
                {
                    processXml.SetAttribute("up", "false");
                    processXml.SetAttribute("uptime", "N/A - not running");
                    if (process != null)
                    {
                        processXml.SetAttribute("restartCount", process.RestartCount.ToString());

                        // A start time in the future means a delayed restart is pending, so its
                        // scheduled time is reported.
                        if (process.StartAt > DateTime.Now)
                        {
                            processXml.SetAttribute("startingAt", process.StartAt.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }

                }

                processes.AppendChild(processXml);
            }

            doc.AppendChild(status);

            return doc;
        }

        #region Starting Processes

        /// <summary>
        /// Sets the starting state and launches a new watch thread, wrapping this in the configured
        /// pre and post state-change notifications.
        /// </summary>
        private void StartProcesses()
        {
            // The notification type depends on whether a degrade happened, as read at each call.
            ProcessStateChangeHandler(degradedThisProcess ? SETools.ProcessChangeStates.PRELEVELCHANGE : SETools.ProcessChangeStates.PRESTART);

            try
            {
                System.Threading.Monitor.Enter(locked);

                this.degradedThisProcess = false;
                // Signalling before the thread exists is kept by the event, so the new thread's
                // first wait returns at once and starts the service mode.
                this.state = State.StartingServiceMode;
                this.checkEvent.Set();
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }

            this.watchThread = new Thread(new ThreadStart(WatchThread));
            this.watchThread.Start();

            ProcessStateChangeHandler(degradedThisProcess ? SETools.ProcessChangeStates.POSTLEVELCHANGE : SETools.ProcessChangeStates.POSTSTART);
        }

        /// <summary>
        /// Moves to Stopped, ends the watch thread, stops the started processes in reverse start
        /// order and kills leftovers after ShutdownDuration; if already stopped, only PRESTOP fires
        /// and the early return skips POSTSTOP.
        /// </summary>
        private void StopProcesses()
        {
            ProcessStateChangeHandler(SETools.ProcessChangeStates.PRESTOP);

            try
            {
                System.Threading.Monitor.Enter(locked);
                if (state == State.Stopped)
                {
                    return;
                }

                state = State.Stopped;

                // Stop checking
                if (watchThread != Thread.CurrentThread)
                {
                    // On the watch thread itself the abort is left to Stop, so the process cleanup
                    // below still runs.
                    watchThread.Abort();
                }

                // Stop processes
                foreach (MonitoredProcess process in this.processStack.ToArray())
                {
                    process.Stop();
                }

                // Grace period for graceful exits; the lock is held throughout, so Process_Exited
                // handlers wait on it.
                Thread.Sleep(config.ShutdownDuration);

                // Kill processes
                while (this.processStack.Count > 0)
                {
                    // Popping empties the stack while killing only entries that are still running.
                    KillProcess(this.processStack.Pop().Name);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }

            ProcessStateChangeHandler(SETools.ProcessChangeStates.POSTSTOP);
        }

        /// <summary>
        /// Used only by RestartProcessesIfDue under the lock; unlike the full stop, it leaves the
        /// state, the watch thread and the notifications untouched.
        /// </summary>
        private void StopProcesses(IEnumerable<MonitoredProcess> processesToStop)
        {
            // Stop processes
            foreach (MonitoredProcess process in processesToStop)
            {
                if(this.processStack.Contains(process)){
                    process.Stop();
                }
            }

            Thread.Sleep(config.ShutdownDuration);

            // Kill processes
            foreach (MonitoredProcess process in processesToStop)
            {
                if (this.processStack.Contains(process))
                {
                    KillProcess(process.Name);
                }
            }
        }

        /// <summary>
        /// Passes the transition to the configured runner before running it; with no runner
        /// configured, transitions go unreported.
        /// </summary>
        private void ProcessStateChangeHandler(SETools.ProcessChangeStates state)
        {
            if (this.OnStateChangeRunner != null)
            {
                this.OnStateChangeRunner.State = state;
                this.OnStateChangeRunner.Run();
            }
        }

        #endregion


        #region Process helpers

        /// <summary>
        /// Helper method to get a process by name and kill it
        /// </summary>
        /// <param name="processName"></param>
        private void KillProcess(String processName)
        {
            // Null entries and processes that are not running are skipped; a name outside service
            // mode 0 throws KeyNotFoundException.
            if (this.processes[processName] != null)
            {
                MonitoredProcess process = this.processes[processName];
                if (process.Running)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Restarts an existing stopped wrapper, or else builds a new wrapper that first tries to
        /// attach to a running instance. Only a successful start is pushed on the stack, which is
        /// what StartServices counts.
        /// </summary>
        private void StartProcess(Config.Application app)
        {
            // An existing wrapper that is still running does not take this branch; a new wrapper
            // is created, attached and stored in its place.
            if (processes[app.Name] != null)
            {
                MonitoredProcess process = this.processes[app.Name];

                if (process.Running == false)
                {
                    try
                    {
                        // The handler is detached while the process starts and attached again
                        // afterwards, so this path adds no second subscription.
                        process.Exited -= this.processExited;
                        process.Start();
                        process.Exited += this.processExited;
                        processStack.Push(process);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception starting " + app.Name + ": " + e.ToString());
                    }

                    // Returns even after an exception; the unpushed process leaves the stack
                    // short, so StartServices reports failure.
                    return; //don't recreate if a process exists
                }
            }

            // Create process
            try
            {
                // An application without a RemotingPort gets a null address and is never pinged.
                String remoteAddrString = (String.IsNullOrEmpty(app.RemotingPort)) ? null : String.Format(wcfAddress, app.RemotingPort);
                MonitoredProcess process = new MonitoredProcess(app.Name, app.Create(), remoteAddrString, config.StartupMode);
                process.RestartAfterDays = app.RestartAfterDays;
                // Adopting an already running instance avoids a second copy; only when Attach
                // fails is a new one started.
                if (process.Attach() == false)
                {
                    process.Start();
                }

                // Subscribes, stores and pushes only after creation succeeded; on an exception, a
                // new application's entry stays null.
                process.Exited += this.processExited;
                this.processes[app.Name] = process;
                this.processStack.Push(process);
            }
            catch (Exception e)
            {
                Log.Error("Exception starting " + app.Name + ": " + e.ToString());
            }
        }

        #endregion


        #region Process Exited Event Handling

        /// <summary>
        /// Moves a Running monitor back to WaitingForProcessUptime and wakes the watch thread; in
        /// other states the exit is left to the watch thread's own checks.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            //Try and enter the monitor.  If it takes more than 5 seconds then
            //there was a deadlock
            if (!System.Threading.Monitor.TryEnter(locked, 5000))
            {
                //If the state is stopped then we "are expecting this", so just go with it.
                if (state == State.Stopped)
                    return;
                // The sender may not be a Process, so the cast is guarded and its failure is only
                // logged at debug level.
                try { Log.Error("Could not enter monitor for process {0}", ((Process) sender).ProcessName); }
                catch (Exception ex) { Log.Debug(ex); }
                return;
            }


            try
            {
                // Other states need no change: a starting or waiting watch thread already
                // re-checks every process.
                if (state == State.Running)
                {
                    state = State.WaitingForProcessUptime;
                    checkEvent.Set();

                }
            }
            finally
            {
                System.Threading.Monitor.Exit(locked);
            }
        }

        #endregion


        #region Service Mode and Watch Thread

        /// <summary>
        /// Tries StartServices up to ServiceModeAttempts times with 1 s between tries; with 3
        /// attempts there are at most 3 tries and 2 pauses, and with 0 it fails at once.
        /// </summary>
        private bool StartServiceMode()
        {
            for (var i = 0; i < this.config.ServiceModeAttempts; ++i)
            {
                if (i > 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                if (this.StartServices())
                {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Rebuilds the stack for the current mode: it kills registered processes outside the mode,
        /// then starts the mode's applications one by one with StartupWait between them.
        /// </summary>
        private bool StartServices()
        {
            // Clearing forgets processes from the previous try without stopping them; StartProcess
            // pushes each one again.
            this.processStack.Clear();

            foreach (String processName in this.processes.Keys)
            {
                if (!this.CurrentServiceMode.HasApplication(processName))
                {
                    // Only the process is killed; its wrapper stays in the table for a later mode
                    // that includes it.
                    this.KillProcess(processName);
                }
			}

            foreach (Config.Application app in this.CurrentServiceMode.Applications)
            {
                StartProcess(app); //keeps attempting on failure; will continue on success
                System.Threading.Thread.Sleep(config.StartupWait); //wait before starting next process
            }

            // With 4 applications and one failed start the stack holds 3, so this try fails.
            if (this.processStack.Count < this.CurrentServiceMode.Applications.Count)
            {
                return false;
            }

            return true;
        }

        private bool DidAllProcessStart()
        {
            foreach (Config.Application app in this.CurrentServiceMode.Applications)
            {
                // Requires each application of the current mode to have a wrapper; a null entry
                // throws NullReferenceException, which the watch thread's catch logs.
                if (!this.processes[app.Name].Started)
                {
                    return false;
                }
            }

            return true;
        }

        ////For the first instance of an exception, log it immediately, and record
        ////the exception message and the current time.
        ////For the 2nd and subsequent instances of the message, count but don't log
        ////unless the 60-second window has passed.
        ////If the 60-second window has passed, then if any instances of the exception
        ////occurred since the last time we logged them, log them now with the total count.
        ////
        ////This has the practical effect of logging exceptions immediately, but the only
        ////time we get a duplicate log message is if the exception happens multiple times a second.
        void WatchThread()
        {
            // Exception-throttling state that survives loop passes: the last message, when its
            // counting window began and ends, and how many repeats were seen.
            string lastMessage = null;
            DateTime firstTime = DateTime.MinValue;
            DateTime windowEndTime = DateTime.MinValue;
            int count = 0;
            // Counts Running passes so that pings run on every 30th pass; ushort is enough because
            // the counter resets at 30.
            ushort numberFromLastHeartBeat = 0;
            while (true)
            {
                // An abort from StopProcesses or Stop is caught below; the runtime raises
                // ThreadAbortException again at the end of that catch, ending the loop.
                try
                {
                    // Waits at most one second, so every state is checked about once a second even
                    // when nothing signals.
                    this.checkEvent.WaitOne(1000, false);
                    // Entered outside the try: an abort (Stop) while waiting here must not run the
                    // Exit below, which would throw and keep the thread alive.
                    System.Threading.Monitor.Enter(locked);
                    try
                    {

                        // The whole service-mode start, including StartupWait pauses and retries,
                        // runs while holding the lock.
                        if (state == State.StartingServiceMode)
                        {
                            // On success, startTime records the moment and the watch thread moves
                            // to waiting for uptime. On failure, DegradeOnceOrReboot either
                            // reboots, lowers the mode while keeping this state for the next pass,
                            // or stops.
                            if (StartServiceMode())
                            {
                                startTime = DateTime.Now;
                                state = State.WaitingForProcessUptime;
                                checkEvent.Set();
                            }
                            else
                            {
                                // The next try waits for the next check, out of the lock, so that
                                // Stop and the status are not kept waiting by failing tries.
                                DegradeOnceOrReboot();
                            }
                        }
                        else if (state == State.WaitingForProcessUptime)
                        {
                            // For each application: restart it if dead once its delay has passed,
                            // escalate when restarts while starting reach the limit, then test
                            // whether its startup phase is over.
                            foreach (Config.Application app in this.CurrentServiceMode.Applications)
                            {
                                MonitoredProcess process = this.processes[app.Name];

                                // Attach is tried before a restart so that an instance that is
                                // already running is adopted.
                                if (process.Running == false && process.Attach() == false)
                                {
                                    // The equality test fires once restartCount reaches
                                    // RestartAttempts; when reboots are not allowed, restarts
                                    // continue with the longest delay.
                                    if (config.AllowReboot && process.RestartCount == config.RestartAttempts)
                                    {
                                        DegradeOnceOrReboot();
                                        checkEvent.Set(); //THE THING WILL NEVER BOOT WITHOUT THIS!!!
                                        continue;
                                    }

                                    if (!process.Waiting)
                                    {
                                        process.Waiting = true;
                                        // RestartDelays [1000, 5000, 30000] with restartCount 1
                                        // schedules the restart 5 s ahead; with a count of 7 the
                                        // last value, 30 s, is used.
                                        process.StartAt = DateTime.Now.AddMilliseconds(RestartDelay(process.RestartCount));
                                    }

                                    // Checked in the same pass, so a delay of 0 restarts at once;
                                    // otherwise later passes, re-signalled every 100 ms, wait for
                                    // StartAt.
                                    if (process.Waiting)
                                    {
                                        if (process.StartAt.CompareTo(DateTime.Now) <= 0)
                                        {
                                            process.Waiting = false;
                                            process.Exited -= this.processExited;
                                            process.Restart();
                                            process.Exited += this.processExited;
                                        }
                                    }
                                }

                                // Lets a process that has run long enough leave its startup phase,
                                // which DidAllProcessStart needs.
                                this.processes[app.Name].CheckUptime(config.StartupDuration);
                            }

                            // Until every application is Started, the loop re-checks after 100 ms
                            // rather than 1 s.
                            if (DidAllProcessStart())
                            {
                                state = State.Running;
                            }
                            else
                            {
                                // This sleep happens while holding the lock, so Stop and status
                                // reads wait up to 100 ms.
                                System.Threading.Thread.Sleep(100);
                                checkEvent.Set();
                            }
                        }
                        else if (state == State.Running)
                        {
                            // Clears the reboot flag in memory once the mode runs, so the next
                            // failure reboots again instead of degrading.
                            AlreadyRebooted = false;

                            bool pingAllProcessThisLoop = false;
                            // Every 30th Running pass, roughly every 30 s when nothing else
                            // signals, every running application is pinged.
                            if (++numberFromLastHeartBeat % 30 == 0)
                            {
                                pingAllProcessThisLoop = true;
                                numberFromLastHeartBeat = 0;
                            }
                            
                            foreach (Config.Application app in this.CurrentServiceMode.Applications)
                            {
                                MonitoredProcess process = this.processes[app.Name];
                                // A single dead application sends the whole mode back to the
                                // restart logic; the others are still checked in this pass.
                                if (!process.Running)
                                {
                                    this.state = State.WaitingForProcessUptime;
                                    this.checkEvent.Set();
                                }
                                else if (pingAllProcessThisLoop)
                                {
                                    PingProcess(app, process);
                                }
                            }
                        }
                    }

                    finally
                    {
                        System.Threading.Monitor.Exit(locked);
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Throttles repeated messages. A message is logged on its first occurrence and
                    // on each of its next 10 repeats. The 11th repeat logs one summary with the
                    // count and opens a 60 s window. Repeats inside the window are only counted,
                    // and the first repeat after it logs the count and opens a new window.
                    bool logIt = true;
                    bool logJustCount = false;
                    bool logCountAndTime = false;
                    // A different message arriving while a window is open flushes the old
                    // message's count and closes the window before the new message is logged.
                    if (ex.Message == lastMessage)
                    {
                        ++count;
                        if (DateTime.Now < windowEndTime)
                        {
                            logIt = false;
                        }
                        else if (windowEndTime != DateTime.MinValue)
                        {
                            logCountAndTime = true;
                            logIt = false;
                        }
                        else if (count > 10)
                        {
                            logCountAndTime = true;
                            logIt = false;
                            count = 0;
                        }
                    }
                    else
                    {
                        logJustCount = DateTime.Now < windowEndTime;
                    }

                    // Both paths flush the pending repeat count; they differ only in whether a new
                    // window starts.
                    if (logCountAndTime || logJustCount) // need to log repeats of last exception
                    {
                        if (count > 0)
                        {
                            TimeSpan ts = DateTime.Now - firstTime;
                            String msg = string.Format("Exception in worker thread: {0} ({1} times in preceding {2} seconds)", lastMessage, count,
                                Math.Round(ts.TotalSeconds));
                            Log.Error(msg);
                            count = 0;
                        }

                        if (logJustCount)
                        {
                            firstTime = windowEndTime = DateTime.MinValue;
                        }
                        else
                        {
                            firstTime = DateTime.Now;
                            windowEndTime = firstTime.AddSeconds(60);
                            count = 1; // this will be the first time we have seen this message this minute
                        }
                    }

                    if (logIt)
                    {
                        Log.Error("Exception in worker thread: " + ex.Message);
                        if (ex.Message != lastMessage )
                        {
                            lastMessage = ex.Message;
                        }
                    }
                    // Retries at once instead of waiting out the one-second timeout.
                    checkEvent.Set();
                }
            }
        }

        #endregion

        /// <summary>
        /// Pings one application through a fresh proxy, counts failures, and on failures takes
        /// broader cleanup or escalation steps. A ping is only attempted when the application has a
        /// remoting address.
        /// </summary>
        private void PingProcess(Config.Application app, MonitoredProcess process)
        {
            Boolean pingSuccess = false; //var to capture and log exception cases in ping
            int ftCount;
            II2Process proxy = null;
            try
            {
                // Created inside the try: Mono's net.tcp channel connects as it is created, so a
                // refused connection is a failed ping.
                proxy = process.GetProcessProxy();
                // Returning here also skips the failure counting below, so applications without a
                // port never escalate.
                if (proxy == null)
                {
                    return;
                }
                // A thrown exception leaves pingSuccess false, so communication errors count as
                // failed pings.
                pingSuccess = proxy.Ping();
                if (pingSuccess == true)
                {
                    Log.Debug("Successfully pinged {0} at {1}", app.Name, DateTime.Now);
                    process.FailedPingCount = 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error communicating with process {0}, {1}", app.Name, ex);
            }
            finally
            {
                // The channel is aborted rather than closed on every path, so a failed connection
                // cannot block here.
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
            }


            // With a MaxFailedPingCount of 0, the modulo below throws DivideByZeroException after
            // a failed ping, and the watch thread's catch logs it.
            if (pingSuccess == false)
            {
                process.FailedPingCount += 1;
                Log.Error("Ping of {0} was not successful, failed ping count is now {1}", app.Name, process.FailedPingCount);
            }

            // Escalation happens only on a failed ping whose count is a multiple of
            // MaxFailedPingCount; other outcomes fall through to the shared cleanup check.
            if (pingSuccess == true || process.FailedPingCount % config.MaxFailedPingCount != 0)
            {
                //In an abnormal situation, kill galvavik to clear up the possible TCP/UDP lockup
                //   and non-exited I2jPipeline processes
                ftCount = 0;
                // Includes the current process, whose count was just raised, so a first failure
                // here can complete the group of four.
                foreach (MonitoredProcess mProcess in processes.Values)
                {
                    if (mProcess != null)
                    {
                        // Counts processes with exactly one failed ping. When the current ping
                        // failed and four processes are at that count, all "galvavik" processes are
                        // killed, and after 1 second all "I2jPipeline" processes too if more than
                        // one exists.
                        if (mProcess.FailedPingCount == 1)
                        {
                            ftCount++;
                        }
                    }
                   
                }

                // Exactly four counts; five or more processes at one failed ping do not trigger
                // it.
                if (pingSuccess == false && ftCount == 4) //only if mutilple processes (e.g. 4) fail ping
                {
                    // An InvalidOperationException, which Process.Kill raises for a process that
                    // has already exited, ends this cleanup quietly; other exceptions reach the
                    // watch thread's catch.
                    try
                    {
                        Log.Error("Kill galvavik to clearup the possible TCP/UDP lockup");
                        Process[] proc = Process.GetProcessesByName("galvavik");
                        if (proc != null && proc.Length > 0)
                        {
                            foreach (var p_Galvavik in proc)
                            {
                                p_Galvavik.Kill();
                            }
                        }

                        Thread.Sleep(1000); //Short delay

                        Process[] procPi = Process.GetProcessesByName("I2jPipeline");
                        // Only acts when more than one instance of that name exists, and then
                        // kills every instance.
                        if (procPi != null && procPi.Length > 1)
                        {
                            Log.Error("Kill non-exited I2jPipeline processes if any");
                            foreach (var p_Process in procPi)
                            {
                                p_Process.Kill();
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    
                }
            }
            else
            {
                // With MaxFailedPingCount 3: failures 3 and 6 restart, 9 kills then restarts, 12
                // restarts, and 15 escalates to DegradeOnceOrReboot if reboots are allowed,
                // otherwise it restarts again.
                if (process.FailedPingCount == 5 * config.MaxFailedPingCount && config.AllowReboot)
                {
                    DegradeOnceOrReboot();
                }
                else
                {
                    // A kill before Restart forces off a process that is running but not
                    // answering.
                    if (process.FailedPingCount == 3 * config.MaxFailedPingCount)
                    {
                        process.Kill();
                    }

                    process.Exited -= this.processExited;
                    process.Restart();
                    process.Exited += this.processExited;
                }
            }
        }

        #region PersistentData

        /// <summary>
        /// Starts from defaults and applies a saved file once, deleting it after reading so the
        /// next start uses defaults unless a reboot writes it again.
        /// </summary>
        private PersistentData ReadPersistentData()
        {
            PersistentData persistentData = new PersistentData();

            // A deserialization failure throws before the delete, and the constructor's catch
            // falls back to defaults.
            if (System.IO.File.Exists(PersistentDataPath))
            {
                persistentData = SETools.DeserializeObject<PersistentData>(PersistentDataPath);
                System.IO.File.Delete(PersistentDataPath); // It's done it's job, so no need for it to hang out anymore.
            }

            //Check for a bogus ServiceMode value.  This can be caused by a configuration
            //error or in the normal course of business when, for example, a third service level
            //was tried, but reverted back to just have two service levels.
            if (persistentData.ServiceMode >= config.ServiceModes.Count)
            {
                // An index beyond the configured modes would make CurrentServiceMode null, so it
                // is reset to mode 0.
                persistentData.ServiceMode = 0; // Default to the highest service mode
            }

            return persistentData;
        }

        /// <summary>
        /// Called only by Reboot, so the saved mode and reboot flag reflect the state just before
        /// the machine restarts.
        /// </summary>
        private void WritePersistentData()
        {
            Log.Debug("Writing Persistent Data to {0}", PersistentDataPath);
            SETools.SerializeObject<PersistentData>(persistentData, PersistentDataPath);
        }

        #endregion

        #region Degrade

        /// <summary>
        /// Move to the next lower service mode
        /// </summary>
        /// <returns>false if there are no lower service modes</returns>
        private bool Degrade()
        {
            // With three modes, indexes go 0 to 1 to 2; at 2 this returns false and the caller
            // stops the monitor.
            if (ServiceMode == this.config.ServiceModes.Count - 1)
            {
                return false; // already at the lowest service mode
            }
            // Marks a degrade in this run, so the next failure reboots instead of degrading again.
            this.degradedThisProcess = true;
            ++this.ServiceMode;

            Log.Error("Degraded service modes during " + state.ToString() + ".");

            return true;
        }

        /// <summary>
        /// Does nothing when reboots are disallowed; otherwise it saves state with AlreadyRebooted
        /// set, so the next failure after the machine comes back degrades instead of rebooting
        /// again.
        /// </summary>
        private void Reboot()
        {
            if (config.AllowReboot == true)
            {
                // Set before writing so that the flag is part of the saved file.
                this.AlreadyRebooted = true;
                WritePersistentData();
                if (ShutdownAndRestartMachine())
                {
                    this.Stop(); //If the box is set to restart, clean up otherwise stopping can cause a freeze
                }
            }
        }

        /// <summary>
        /// Alternates reboots and degrades: a first failure reboots, a failure after that reboot
        /// lowers the mode, a failure in the lowered mode reboots again, and so on until the lowest
        /// mode fails and the monitor stops. Reaching Running clears the reboot flag.
        /// </summary>
        private void DegradeOnceOrReboot()
        {
            // When reboots are disallowed, AlreadyRebooted stays false unless loaded as true from
            // saved data, so this branch is taken and Reboot returns without action; the state is
            // unchanged and the watch thread retries the same mode.
            if (this.AlreadyRebooted == false || degradedThisProcess == true)
            {
                string description = "";

                if (this.AlreadyRebooted == false)
                {
                    description = "We've never rebooted";
                }
                else if (degradedThisProcess)
                {
                    description = "Degraded process";
                }

                // The reboot event is logged before Reboot checks AllowReboot.
                EventLogger.LogEvent(new MachineRebootEvent("Monitor", description));

                if (!string.IsNullOrEmpty(description))
                    Log.Info(description);
                
                Reboot();
                return;
            
            }

            if (Degrade())
            {
                // The next watch pass starts the lower mode, killing processes that mode does not
                // include.
                state = State.StartingServiceMode;
                // handled like a crash
            }
            else
            {
                // No lower mode is left, so supervision ends; Stop called from the watch thread
                // aborts that thread.
                Log.Info("Nothing we can do");
                EventLogger.LogEvent(new MachineShutdownEvent("Monitor", "Nothing we can do"));
                this.Stop();
            }
        }

        #endregion

		/// <summary>
		/// Returns the delay in milliseconds for a restart count, using the last configured delay
		/// once the count passes the end of the list; an empty list gives 0.
		/// </summary>
		protected uint RestartDelay(int restartCount)
		{
			if (this.config.RestartDelays.Count == 0)
			{
				Log.Info("There are no RestartDelays, returing 0 (this is bad)");
				return 0;
			}
            // With 3 delays, counts 0 to 2 pick their own entries and any count of 3 or more picks
            // the third.
            uint restartDelay = (this.config.RestartDelays.Count <= restartCount) ?
                this.config.RestartDelays[this.config.RestartDelays.Count - 1] :
				this.config.RestartDelays[restartCount];

            Log.Debug("Returning RestartDelay of {0} for RestartCount of {1}", restartDelay, restartCount);
			return restartDelay;
		}

        /// <summary>
        /// The index into config.ServiceModes, kept in persistentData so that it is saved with a
        /// reboot.
        /// </summary>
        protected int ServiceMode
        {
            get
            {
                int ret = 0;
                try
                {
                    System.Threading.Monitor.Enter(locked);
                    ret = this.persistentData.ServiceMode;
                }
                finally
                {
                    System.Threading.Monitor.Exit(locked);
                }
                return ret;
            }
            // The setter takes no lock; callers here set it either on the watch thread while it
            // holds the lock or before a new watch thread starts.
            set
            {
                this.persistentData.ServiceMode = value;
            }
        }

        /// <summary>
        /// Stored in persistentData so that WritePersistentData saves it.
        /// </summary>
        protected bool AlreadyRebooted
        {
            get
            {
                return this.persistentData.AlreadyRebooted;
            }
            set
            {
                this.persistentData.AlreadyRebooted = value;
            }
        }

        /// <summary>
        /// The configuration of the active mode, or null if the saved index is out of range;
        /// StatusDoc shows null as "None", while other callers dereference it directly.
        /// </summary>
        public Config.ServiceMode CurrentServiceMode
        {
            get
            {
                int ServiceMode = this.ServiceMode;
                if (ServiceMode < this.config.ServiceModes.Count)
                    return this.config.ServiceModes[ServiceMode];
                else
                    return null;
            }
        }

        /// <summary>
        /// Read under the lock, so callers never see a state that is mid-change.
        /// </summary>
        public State CurrentState
        {
            get
            {
                State state;
                try
                {
                    System.Threading.Monitor.Enter(locked);
                    state = this.state;
                }
                finally
                {
                    System.Threading.Monitor.Exit(locked);
                }

                return state;
            }
        }

        /// <summary>
        /// Clears this process's cached culture and time zone data, then restarts every child from
        /// service mode 0.
        /// </summary>
        internal void SendRefreshCachedCultureInfo()
        {
            CultureInfo.CurrentCulture.ClearCachedData(); // pull new data from OS
            TimeZoneInfo.ClearCachedData();     // pull new values when system check is consulted and those values could have changed

            //Restart processes
            RestartProcesses();
        }
        /// <summary>
        /// The monitor most recently constructed, or null before any construction.
        /// </summary>
        internal static Monitor Instance { get { return instance; } }
    }

    /// <summary>
    /// XML shape of the state saved across a reboot; public fields and the parameterless
    /// constructor let XmlSerializer read and write it, and the defaults mean mode 0 and not
    /// rebooted.
    /// </summary>
    [XmlRoot("ProcessMonitorPersistentData")]
    public class PersistentData
    {
        [XmlElement("ServiceMode")]
        public int ServiceMode = 0;

        [XmlElement("AlreadyRebooted")]
        public bool AlreadyRebooted = false;

        public PersistentData() { }
    }

    /// <summary>
    /// WCF contract hosted by the monitor at its own port and expected at each application's
    /// RemotingPort; PingProcess treats a false or failed Ping as a missed heartbeat.
    /// </summary>
    [ServiceContract]
    public interface II2Process
    {
        [OperationContract]
        bool Ping();

        [OperationContract]
        void SendRefreshCachedCultureInfo();

        [OperationContract]
        void ReceiveRefreshCachedCultureInfo();
    }

    /// <summary>
    /// Abstraction over one supervised program; the monitor drives it only through these members.
    /// </summary>
    public interface IProcess
    {
        void Start();
        void Stop();
        void Kill();
        /// <summary>
        /// Returns whether an already running instance was adopted; StartProcess and the watch
        /// thread start a new one only when this is false.
        /// </summary>
        bool Attach();

        //Startup mode, probably doesn't belong to the IProcess
        int StartupMode { get; set; }

        bool Running { get; }

        string Name { get; set; }

        TimeSpan Uptime { get; }

        String RemotingAddress { get; set; }

        /// <summary>
        /// Raised when the program ends; the monitor subscribes Process_Exited through
        /// MonitoredProcess.Exited.
        /// </summary>
        event EventHandler Exited;
    }
}
