/*
 * Tests the process monitor against in-memory FakeProcess instances and a few real child programs.
 * The constructor gives each test a fresh temp directory through the static TestMonitor.Dir.
 * Create writes ProcessMonitorConfig.xml there, and TestMonitor's overridden paths read it back.
 * FakeProcess keeps per-name state in the static Slots dictionary. A test can preset a slot
 * (Broken, Age, Running) before the monitor makes the process and read starts, stops and kills
 * afterwards; so that slots don't collide, each test uses its own application names. TestMonitor
 * reaches private members of Monitor by reflection so tests can ping on demand, and reboots are
 * counted through the RestartMachine delegate passed to Create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SELREFEN.ProcessMonitor;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using Toolbox = SELREFEN.Util.Toolbox;
using Monitor = SELREFEN.ProcessMonitor.Monitor;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.ProcessMonitor
{
    /// <summary>
    /// A process the monitor "runs" in memory; every instance of one name shares its state, so an
    /// instance created later attaches to the running one as a real process would be found.
    /// </summary>
    public class FakeProcess : IProcess
    {
        /// <summary>
        /// The shared state of one named process. Running and Broken are volatile because the
        /// monitor's threads and the test thread both read and write them.
        /// </summary>
        public class Slot
        {
            public volatile bool Running, Broken;
            public int Stops, Kills;
            public List<DateTime> Starts = new List<DateTime>();
            public TimeSpan Age;
        }

        public static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>();
        private Slot slot;
        private string name;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                lock (Slots)
                {
                    // Setting Name finds or creates the slot, so a slot preset by the test is
                    // reused. Every other member dereferences slot, so Name must be set before any
                    // of them is used.
                    if (!Slots.TryGetValue(value, out slot)) Slots[value] = slot = new Slot();
                }
            }
        }

        /// <summary>
        /// Each start is recorded and resets Age, but a Broken slot stays not running, so the
        /// monitor sees a start that did not take.
        /// </summary>
        public void Start() { lock (slot) { slot.Starts.Add(DateTime.Now); slot.Age = TimeSpan.Zero; slot.Running = !slot.Broken; } }
        public void Stop() { slot.Stops++; slot.Running = false; }
        public void Kill() { slot.Kills++; slot.Running = false; }
        /// <summary>
        /// Attach succeeds only when the named slot is already running, which is how an instance
        /// made later finds the running one.
        /// </summary>
        public bool Attach() { return slot.Running; }
        public int StartupMode { get; set; }
        public bool Running { get { return slot.Running; } }
        /// <summary>
        /// Uptime is the preset Age plus the time since the last start, e.g. Age 23:58:00 started 5
        /// s ago gives 23:58:05; it is zero while not running.
        /// </summary>
        public TimeSpan Uptime { get { lock (slot) return slot.Running ? slot.Age + (DateTime.Now - slot.Starts.Last()) : TimeSpan.Zero; } }
        public string RemotingAddress { get; set; }
        /// <summary>
        /// Handlers are accepted and dropped; this event is never raised.
        /// </summary>
        public event EventHandler Exited { add { } remove { } }
    }

    public class MonitorTests
    {
        /// <summary>
        /// The repository root is taken as two levels above the test binaries' directory.
        /// </summary>
        private static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
        private static readonly string SchemaPath = Path.Combine(RepoRoot, "install/Config/ProcessMonitorConfig.xsd");
        /// <summary>
        /// Assembly-qualified type name used as the Type attribute, so the monitor creates
        /// FakeProcess instances for those applications.
        /// </summary>
        private const string Fake = "SELREFEN.Tests.ProcessMonitor.FakeProcess, SELREFEN.Tests";

        private class TestMonitor : Monitor
        {
            public static string Dir;

            public TestMonitor(RestartMachine restartMachine) : base(restartMachine) { }

            /// <summary>
            /// Redirects config, schema and persisted data, so the monitor reads the per-test files
            /// and the repository's schema.
            /// </summary>
            protected override string ConfigPath { get { return Path.Combine(Dir, "ProcessMonitorConfig.xml"); } }
            protected override string ConfigSchemaPath { get { return SchemaPath; } }
            protected override string PersistentDataPath { get { return Path.Combine(Dir, "PersistentData.xml"); } }

            /// <summary>
            /// Exposes the protected RestartDelay for direct checks.
            /// </summary>
            public uint Delay(int restartCount) { return RestartDelay(restartCount); }

            // The watch thread pings every 30th pass (about 30 s): the tests ping as it does.
            public void Ping(string name)
            {
                // Calls the private PingProcess with the application entry of that name from the
                // current mode and the monitor's own process object for it.
                typeof(Monitor).GetMethod("PingProcess", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(this, new[] { CurrentServiceMode.Applications.First(a => a.Name == name), Process(name) });
            }

            public int FailedPings(string name)
            {
                object process = Process(name);
                // The process object is only typed as object here, so FailedPingCount is read
                // through reflection.
                return (int)process.GetType().GetProperty("FailedPingCount").GetValue(process, null);
            }

            private object Process(string name)
            {
                // The private processes field is read as a dictionary keyed by application name.
                var processes = (IDictionary)typeof(Monitor).GetField("processes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                return processes[name];
            }
        }

        public MonitorTests()
        {
            // A random directory per test class instance keeps each test's config, persisted data
            // and event logs apart.
            TestMonitor.Dir = Path.Combine(Path.GetTempPath(), "pm-" + Path.GetRandomFileName());
            Directory.CreateDirectory(TestMonitor.Dir);
            EventLogger.EventFolder = Path.Combine(TestMonitor.Dir, "Events");
        }

        /// <summary>
        /// Builds the settings part of the config on a free WCF port, with no startup wait, one
        /// service-mode attempt, a ping limit of 3 and a restart after 1 day. The delays become the
        /// RestartDelays list.
        /// </summary>
        private static string Settings(int startupDuration, int shutdownDuration, bool allowReboot, int restartAttempts, params uint[] delays)
        {
            return "<ProcessMonitorWCFPort>" + InstallTree.FreePort() + "</ProcessMonitorWCFPort><StartupMode>0</StartupMode><StartupWait>0</StartupWait>"
                + "<StartupDuration>" + startupDuration + "</StartupDuration><ShutdownDuration>" + shutdownDuration + "</ShutdownDuration>"
                + "<ServiceModeAttempts>1</ServiceModeAttempts><RestartAttempts>" + restartAttempts + "</RestartAttempts><MaxFailedPingCount>3</MaxFailedPingCount>"
                + "<AllowReboot>" + (allowReboot ? "true" : "false") + "</AllowReboot><AppRestartAfterDays>1</AppRestartAfterDays>"
                + "<RestartDelays>" + string.Concat(delays.Select(d => "<Delay>" + d + "</Delay>")) + "</RestartDelays>";
        }

        private static TestMonitor Create(string settings, string modes, Monitor.RestartMachine restartMachine)
        {
            File.WriteAllText(Path.Combine(TestMonitor.Dir, "ProcessMonitorConfig.xml"),
                "<ProcessMonitorConfig>" + settings + "<ServiceModes>" + modes + "</ServiceModes></ProcessMonitorConfig>");
            return new TestMonitor(restartMachine);
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the time runs out, then asserts it once
        /// more, so a timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void FailingStartsWaitTheirDelaysThenDegradeAfterARebootAndRebootWhenDegraded()
        {
            // DegB is preset broken before the monitor exists, so every start of it fails.
            FakeProcess.Slots["DegB"] = new FakeProcess.Slot { Broken = true };
            // The persisted state says a reboot already happened in mode 0, so when Full keeps
            // failing the monitor falls back to the next mode instead of rebooting.
            SETools.SerializeObject(new PersistentData { ServiceMode = 0, AlreadyRebooted = true }, Path.Combine(TestMonitor.Dir, "PersistentData.xml"));
            int reboots = 0;
            // Traced: startup 300 ms, shutdown 100 ms, reboot allowed, 2 restart attempts, delays
            // 100 and 300 ms.
            var m = Create(Settings(300, 100, true, 2, 100, 300),
                "<ServiceMode Name='Full'><Application Name='DegA' Type='" + Fake + "'/><Application Name='DegB' Type='" + Fake + "'/></ServiceMode>"
                + "<ServiceMode Name='Basic'><Application Name='DegA' Type='" + Fake + "'/></ServiceMode>", () => reboots++);
            try
            {
                // Past the end of the list the last delay repeats: counts 0, 1 and 5 give 100, 300
                // and 300.
                Assert.Equal(new uint[] { 100, 300, 300 }, new[] { m.Delay(0), m.Delay(1), m.Delay(5) });
                m.Start();
                WaitFor(() => m.CurrentServiceMode.Name == "Basic" && m.CurrentState == Monitor.State.Running);
                var b = FakeProcess.Slots["DegB"].Starts;
                Assert.Equal(3, b.Count); // the start and RestartAttempts restarts
                // The gaps between starts are at least the configured delays, 100 ms and then 300
                // ms.
                Assert.True((b[1] - b[0]).TotalMilliseconds >= 100 && (b[2] - b[1]).TotalMilliseconds >= 300);
                Assert.Equal(0, reboots);

                // The degraded mode fails as well: now the machine is rebooted, in the degraded mode.
                FakeProcess.Slots["DegA"].Broken = true;
                // Clearing Running makes DegA look as if it has exited; since it is now Broken,
                // its restarts fail too.
                FakeProcess.Slots["DegA"].Running = false;
                WaitFor(() => reboots == 1);
                var saved = SETools.DeserializeObject<PersistentData>(Path.Combine(TestMonitor.Dir, "PersistentData.xml"));
                Assert.True(saved.AlreadyRebooted);
                // ServiceMode 1 is Basic, the second mode, which is the one that failed.
                Assert.Equal(1, saved.ServiceMode);
            }
            finally { if (!m.IsStopCalled) m.Stop(); }
        }

        [Fact]
        public void EveryThirdFailedPingRestartsTheNinthKillsAndTheFifteenthReboots()
        {
            int reboots = 0;
            // nothing listens on the application's port
            var m = Create(Settings(100, 100, true, 5, 5000),
                "<ServiceMode Name='Full'><Application Name='PingA' RemotingPort='1' Type='" + Fake + "'/></ServiceMode>", () => reboots++);
            try
            {
                m.Start();
                WaitFor(() => m.CurrentState == Monitor.State.Running);
                var a = FakeProcess.Slots["PingA"];
                var seen = new List<string>();
                for (int i = 1; i <= 14; i++)
                {
                    m.Ping("PingA");
                    Assert.Equal(i, m.FailedPings("PingA"));
                    seen.Add(a.Starts.Count + "/" + a.Kills);
                }
                // Each entry is "starts/kills" after ping i. The 3rd, 6th, 9th and 12th failures
                // each restart, the 9th restart also kills once, and FailedPings keeps counting
                // through the restarts.
                Assert.Equal(new[] { "1/0", "1/0", "2/0", "2/0", "2/0", "3/0", "3/0", "3/0", "4/1", "4/1", "4/1", "5/1", "5/1", "5/1" }, seen);
                Assert.Equal(0, reboots);
                // The 15th failed ping is the one that reboots.
                m.Ping("PingA");
                Assert.Equal(1, reboots);
            }
            finally { if (!m.IsStopCalled) m.Stop(); }
        }

        [Fact]
        public void ARebootFromTheWatchThreadStopsTheApplicationsAndEndsTheThread()
        {
            // WatchB never starts, and with 0 restart attempts and no AlreadyRebooted flag its
            // failure leads straight to a reboot.
            FakeProcess.Slots["WatchB"] = new FakeProcess.Slot { Broken = true };
            int reboots = 0;
            var m = Create(Settings(300, 100, true, 0, 100),
                "<ServiceMode Name='Full'><Application Name='WatchA' Type='" + Fake + "'/><Application Name='WatchB' Type='" + Fake + "'/></ServiceMode>", () => reboots++);
            try
            {
                m.Start();
                // The thread is taken by reflection before the reboot, so Join can then show that
                // it ended.
                var watchThread = (Thread)typeof(Monitor).GetField("watchThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
                WaitFor(() => reboots == 1);
                Assert.True(watchThread.Join(5000));
                Assert.Equal(1, FakeProcess.Slots["WatchA"].Stops);
                Assert.False(FakeProcess.Slots["WatchA"].Running);
            }
            finally { if (!m.IsStopCalled) m.Stop(); }
        }

        [Fact]
        public void ARebootIsAskedOfTheShutdownCommandAndStopsTheApplications()
        {
            // The stub directory is put first on PATH, so shutdown.exe resolves to a stub that
            // appends each command line to a record file.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs/WindowsTools") + ":" + Environment.GetEnvironmentVariable("PATH"));
            string record = Environment.GetEnvironmentVariable("STUB_RECORD") ?? "/tmp/stub-commands.log";
            // Counts exact "shutdown.exe /r /t 0" lines, comparing before and after, since earlier
            // lines may already be in the record.
            Func<int> shutdowns = () => File.Exists(record) ? File.ReadAllLines(record).Count(l => l == "shutdown.exe /r /t 0") : 0;
            int before = shutdowns();
            // No delegate is given, so the reboot goes through the shutdown command.
            var m = Create(Settings(100, 100, false, 5, 1000),
                "<ServiceMode Name='Full'><Application Name='BootA' Type='" + Fake + "'/></ServiceMode>", null);
            m.Start();
            WaitFor(() => m.CurrentState == Monitor.State.Running);
            Assert.True(m.ShutdownAndRestartMachine());
            Assert.True(shutdowns() > before); // the record may be shared with other runs
            Assert.Equal(Monitor.State.Stopped, m.CurrentState);
            Assert.Equal(1, FakeProcess.Slots["BootA"].Stops);
        }

        [Fact]
        public void ProcessesAreRestartedOnceTheirDaysAreUp()
        {
            // DayOld and DayYoung use the default restart after 1 day; RestartAfterDays='0' on
            // DayNever keeps it from being restarted however old it looks.
            var m = Create(Settings(100, 100, false, 5, 1000),
                "<ServiceMode Name='Full'><Application Name='DayOld' Type='" + Fake + "'/><Application Name='DayYoung' Type='" + Fake + "'/>"
                + "<Application Name='DayNever' RestartAfterDays='0' Type='" + Fake + "'/></ServiceMode>", null);
            try
            {
                m.Start();
                WaitFor(() => m.CurrentState == Monitor.State.Running);
                FakeProcess.Slots["DayOld"].Age = new TimeSpan(23, 58, 0); // within the 2 minute fudge of a day
                FakeProcess.Slots["DayYoung"].Age = new TimeSpan(23, 57, 0);
                FakeProcess.Slots["DayNever"].Age = TimeSpan.FromDays(30);
                // True means at least one process was restarted; DayOld gets a second start and
                // one stop, and the other two keep their single start.
                Assert.True(m.RestartProcessesIfDue());
                Assert.Equal(new[] { 2, 1, 1 }, new[] { "DayOld", "DayYoung", "DayNever" }.Select(n => FakeProcess.Slots[n].Starts.Count));
                Assert.Equal(1, FakeProcess.Slots["DayOld"].Stops);
                // DayOld's restart reset its Age, so a second check finds nothing due.
                Assert.False(m.RestartProcessesIfDue());
            }
            finally { if (!m.IsStopCalled) m.Stop(); }
        }

        [Fact]
        public void TheShippedConfigIsValidAndABadOneIsRefused()
        {
            string shipped = Path.Combine(RepoRoot, "install/Config/ProcessMonitorConfig.xml");
            // Deserializing with the schema validates the shipped config as it is read.
            var config = SETools.DeserializeObject<Config>(shipped, SchemaPath);
            var full = config.ServiceModes[0].Applications;
            Assert.Equal(13123, config.ProcessMonitorWCFPort);
            // Enumerable.Range(13001, 8) is 13001–13008; without 13007 that gives the seven
            // remoting ports, compared as sorted strings.
            Assert.Equal(Enumerable.Range(13001, 8).Where(p => p != 13007).Select(p => p.ToString()), full.Select(a => a.RemotingPort).Where(p => p != null).OrderBy(p => p));
            Assert.Contains(full, a => a.Path == "SELREFEN.Executioner.exe" && a.Arguments == "/c Config/I2AppConfig.xml");
            Assert.IsType<ConsoleProcess>(full[0].Create());
            // Every application of every other mode also appears in the first mode.
            Assert.True(config.ServiceModes.Skip(1).All(mode => mode.Applications.All(a => config.ServiceModes[0].HasApplication(a.Name))));

            string bad = Path.Combine(TestMonitor.Dir, "bad.xml");
            // Setting MaxFailedPingCount to 0 makes the schema refuse the file, and exactly
            // Exception must be thrown.
            File.WriteAllText(bad, File.ReadAllText(shipped).Replace("<MaxFailedPingCount>3</MaxFailedPingCount>", "<MaxFailedPingCount>0</MaxFailedPingCount>"));
            Assert.Throws<Exception>(() => SETools.DeserializeObject<Config>(bad, SchemaPath));
        }

        [Fact]
        public void AMonitoredConsoleProgramAnswersPingsKeepsRunningAndStopsOnCtrlC()
        {
            // A stand-in service: hosts Ping at the address given and leaves on Ctrl+C (SIGINT).
            string source = Path.Combine(TestMonitor.Dir, "Pinged.cs"), exe = Path.Combine(TestMonitor.Dir, "Pinged.exe");
            File.WriteAllText(source, @"using System.ServiceModel; using Mono.Unix;
namespace SELREFEN.ProcessMonitor {
  [ServiceContract] public interface II2Process { [OperationContract] bool Ping(); }
  public class Service : II2Process { public bool Ping() { return true; } }
  static class Program { static void Main(string[] args) {
    var ctrlC = new UnixSignal(Mono.Unix.Native.Signum.SIGINT);
    var host = new ServiceHost(typeof(Service));
    host.AddServiceEndpoint(typeof(II2Process), new NetTcpBinding(), args[0]);
    host.Open();
    ctrlC.WaitOne();
    System.IO.File.WriteAllText(args[1], ""stopped"");
  } } }");
            Process.Start(new ProcessStartInfo("mcs", "-r:System.ServiceModel -r:Mono.Posix -out:\"" + exe + "\" \"" + source + "\"") { UseShellExecute = false }).WaitForExit();
            int port = InstallTree.FreePort();
            string stopped = Path.Combine(TestMonitor.Dir, "stopped.txt");
            // The arguments are the endpoint address and the path of the marker file. RemotingPort
            // names the same port so the monitor pings it, and the 2000 ms shutdown leaves time
            // for the Ctrl+C exit.
            var m = Create(Settings(500, 2000, false, 5, 1000),
                "<ServiceMode Name='Full'><Application Name='Pinged' Path='" + exe + "' Arguments='net.tcp://localhost:" + port + "/II2Process/ " + stopped
                + "' RemotingPort='" + port + "'/></ServiceMode>", null);
            try
            {
                m.Start();
                WaitFor(() => m.CurrentState == Monitor.State.Running);
                // Pings repeatedly for up to 10 s, since the child's service may open after the
                // monitor reports Running.
                WaitFor(() => { m.Ping("Pinged"); return m.FailedPings("Pinged") == 0; }, 10000);
                TimeSpan uptime = m.Uptime("Pinged");
                Thread.Sleep(300);
                Assert.True(m.Uptime("Pinged") > uptime); // still the first start
                Assert.Equal("true", m.StatusDoc().SelectSingleNode("/status/processes/process[@name='Pinged']/@up").Value);
            }
            finally { if (!m.IsStopCalled) m.Stop(); }
            // The marker exists only if the program left through its SIGINT path, so the monitor's
            // Stop sent Ctrl+C.
            Assert.True(File.Exists(stopped));
        }

        [Fact]
        public void AProgramStartedThroughARelativePathIsAdoptedNotStartedAgain()
        {
            // The program is left running from "<root>/../run.sh", as a killed I2Service leaves the pipeline.
            string root = Toolbox.Root, starts = Path.Combine(TestMonitor.Dir, "starts"), script = Path.Combine(TestMonitor.Dir, "run.sh");
            // The script appends its PID to the starts file on every run, exits with 0 on INT or
            // TERM, and otherwise loops forever.
            File.WriteAllText(script, "#!/bin/sh\necho $$ >> " + starts + "\ntrap 'exit 0' INT TERM\nwhile :; do sleep 1; done\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            // The root is moved to Dir/bin, so "../run.sh" resolves to the script for both the
            // test and the monitor.
            Toolbox.SetRoot(Directory.CreateDirectory(Path.Combine(TestMonitor.Dir, "bin")).FullName);
            var running = Process.Start(new ProcessStartInfo(Toolbox.GetFilePath("../run.sh")) { UseShellExecute = false });
            var m = Create(Settings(100, 100, false, 5, 1000), "<ServiceMode Name='Full'><Application Name='Rel' Path='../run.sh'/></ServiceMode>", null);
            try
            {
                // Waits until the pre-started script has written its PID before the monitor looks
                // for it.
                WaitFor(() => File.Exists(starts));
                m.Start();
                WaitFor(() => m.CurrentState == Monitor.State.Running);
                // A single line holding the pre-started PID shows the monitor adopted the program
                // and never started a second copy.
                Assert.Equal(new[] { running.Id.ToString() }, File.ReadAllLines(starts));
                m.Stop();
                Assert.True(running.WaitForExit(5000)); // the monitor stops the program it adopted
            }
            finally
            {
                if (!m.IsStopCalled) m.Stop();
                if (!running.HasExited) running.Kill();
                // The root is static, so it is put back for the tests that follow.
                Toolbox.SetRoot(root);
            }
        }
    }
}
