/*
 * Starts the process monitor on a copied install tree with a monitor config written per test, then
 * checks it from outside: over net.tcp for the status file, a restart and the shutdown event;
 * under mono-service in a network namespace for a kill; and with one program missing for a stop
 * that still ends. FakeProcess slots, registered by application name before the monitor starts,
 * count each process's starts, kills and stops for the assertions. WaitFor polls these conditions,
 * since the monitor acts on threads of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using SELREFEN.I2.I2Service;
using SELREFEN.I2.WCF;
using SELREFEN.Tests.I2;
using SELREFEN.Tests.ProcessMonitor;
using SELREFEN.Util.Task;
using Xunit;

namespace SELREFEN.Tests.I2Service
{
    public class I2ServiceTests
    {
        private const string Fake = "SELREFEN.Tests.ProcessMonitor.FakeProcess, SELREFEN.Tests";

        // the monitor's config in the install tree
        private static void WriteMonitorConfig(string root, int serviceModeAttempts, string applications)
        {
            // Each call picks a free port for the monitor's WCF endpoint and puts all given
            // applications into the single mode Full, which the status file later reports.
            File.WriteAllText(Path.Combine(root, "Config", "ProcessMonitorConfig.xml"), "<ProcessMonitorConfig><ProcessMonitorWCFPort>" + InstallTree.FreePort()
                + "</ProcessMonitorWCFPort><StartupMode>0</StartupMode><StartupWait>0</StartupWait><StartupDuration>100</StartupDuration>"
                + "<ShutdownDuration>100</ShutdownDuration><ServiceModeAttempts>" + serviceModeAttempts + "</ServiceModeAttempts><RestartAttempts>5</RestartAttempts>"
                + "<MaxFailedPingCount>3</MaxFailedPingCount><AllowReboot>false</AllowReboot><AppRestartAfterDays>1</AppRestartAfterDays>"
                + "<RestartDelays><Delay>1000</Delay></RestartDelays><ServiceModes><ServiceMode Name='Full'>" + applications
                + "</ServiceMode></ServiceModes></ProcessMonitorConfig>");
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 10 s; the final assert checks once more, so a timeout
            // fails the test rather than passing it.
            var end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void TheServiceWritesTheStatusWithItsScriptsRestartsOneProcessAndStopsThemAtShutdown()
        {
            string root = InstallTree.Make();
            WriteMonitorConfig(root, 1, "<Application Name='SvcA' Type='" + Fake + "'/>");
            Directory.CreateDirectory(Path.Combine(root, "Managed", "StatusScripts"));
            // The status script counts the processes marked up in the status document; with only
            // SvcA running this is "1 up".
            File.WriteAllText(Path.Combine(root, "Managed", "StatusScripts", "count.py"),
                "def Run(status):\n    return '%d up' % status.SelectNodes(\"/status/processes/process[@up='true']\").Count\n");

            // Registered before the monitor starts so the fake process for SvcA finds its slot.
            FakeProcess.Slots["SvcA"] = new FakeProcess.Slot();
            var monitor = I2ServiceApp.Monitor = new I2ProcessMonitor(null);
            string address = "net.tcp://localhost:" + InstallTree.FreePort() + "/I2Service/";
            var host = new WCFTask(typeof(I2ServiceWCFService), typeof(II2Service), address, new NetTcpBinding());
            host.Start();
            try
            {
                monitor.Start();
                // Waits for Running so the status written below shows SvcA up.
                WaitFor(() => monitor.CurrentState == SELREFEN.ProcessMonitor.Monitor.State.Running);
                var service = ChannelFactory<II2Service>.CreateChannel(new NetTcpBinding(), new EndpointAddress(address));

                string path = Path.Combine(root, "status.xml");
                service.WriteStatus(path);
                var status = new XmlDocument();
                status.Load(path);
                Assert.Equal("Full", status.SelectSingleNode("/status/serviceMode").InnerText);
                Assert.Equal("true", status.SelectSingleNode("/status/processes/process[@name='SvcA']/@up").Value);
                Assert.Equal("1 up", status.SelectSingleNode("/status/statusScript[@name='count.py']").InnerText);

                service.RestartProcess("SvcA");
                var slot = FakeProcess.Slots["SvcA"];
                // A restart is expected to kill the running fake once and start it a second time.
                WaitFor(() => slot.Starts.Count == 2 && slot.Running);
                Assert.Equal(1, slot.Kills);

                service.ReceiveShutdownEvent();
                // The shutdown event is expected to stop the monitor and end SvcA through a stop
                // rather than a kill.
                WaitFor(() => monitor.IsStopCalled && !slot.Running);
                Assert.Equal(1, slot.Stops);
            }
            finally
            {
                // Skips Stop when the shutdown event already called it.
                if (!monitor.IsStopCalled) monitor.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void UnderMonoServiceAKillStopsTheServiceOnceThroughOnStopAndThenItsProcessEnds()
        {
            string root = InstallTree.Make(), script = Path.Combine(root, "run.sh");
            // The script marks that it has started, then loops until INT or TERM, on which it
            // exits 0; it ends only on such a signal or a kill -9.
            File.WriteAllText(script, "#!/bin/sh\ntouch " + root + "/started\ntrap 'exit 0' INT TERM\nwhile :; do sleep 1; done\n");
            // The monitor is given the script by its path, so the script must be executable.
            Process.Start("chmod", "+x " + script).WaitForExit();
            WriteMonitorConfig(root, 1, "<Application Name='Run' Path='" + script + "'/>");
            // as the README runs it, in a network namespace of its own; kill is the stop
            string run = "ip link set lo up; mono-service -d:$PWD -l:$PWD/lock \"$0\"; "
                + "for i in $(seq 150); do [ -e started ] && break; sleep 0.2; done; "
                + "kill $(cat lock); for i in $(seq 100); do pgrep -f $PWD/ >/dev/null || break; sleep 0.2; done; "
                + "echo left: $(pgrep -f $PWD/); pkill -9 -f $PWD/";
            // Inside the namespace the loopback is brought up, mono-service runs the program ($0)
            // with its lock file in the tree, the script waits up to 30 s (150 × 0.2 s) for the
            // started marker, kills the pid in the lock file, then waits up to 20 s for every
            // process whose command line holds the tree's path to end; what is left is printed and
            // killed with -9, so an output of just "left:" means all ended on their own.
            Assert.Equal("left:", InstallTree.InNetworkNamespace(run, "SELREFEN.I2Service.exe", root).Trim());
            string log = File.ReadAllText(Path.Combine(root, "Logs", "I2Service.log"));
            // The log must show the monitored process reported and the service exiting, with no
            // trace of the shutdown-event path.
            Assert.Contains("Process Run Uptime", log);
            Assert.Contains("Exiting...", log);
            Assert.DoesNotContain("CTRL_SHUTDOWN_EVENT", log);
        }

        [Fact]
        public void AMissingProgramKeepsNeitherTheOthersFromRunningNorTheMonitorFromStopping()
        {
            // Three service-mode attempts, with SvcMissing pointing at a program not present in
            // the tree.
            WriteMonitorConfig(InstallTree.Make(), 3, "<Application Name='SvcB' Type='" + Fake + "'/><Application Name='SvcMissing' Path='SELREFEN.Missing.exe'/>");
            FakeProcess.Slots["SvcB"] = new FakeProcess.Slot();
            var monitor = new I2ProcessMonitor(null);
            monitor.Start();
            WaitFor(() => FakeProcess.Slots["SvcB"].Running);
            Thread.Sleep(3000); // the start of the mode fails again and again

            // Stop runs on its own task so a hang shows as the 8 s wait failing instead of
            // blocking the test run.
            var stop = System.Threading.Tasks.Task.Run(() => monitor.Stop());
            Assert.True(stop.Wait(8000));
            Assert.False(FakeProcess.Slots["SvcB"].Running);
            // The missing program is still listed in the status, as not up.
            Assert.Equal("false", monitor.StatusDoc().SelectSingleNode("/status/processes/process[@name='SvcMissing']/@up").Value);
        }
    }
}
