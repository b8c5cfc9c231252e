using System;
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
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void TheServiceWritesTheStatusWithItsScriptsRestartsOneProcessAndStopsThemAtShutdown()
        {
            string root = InstallTree.Make();
            // the monitor's config in the install tree, over one application
            File.WriteAllText(Path.Combine(root, "Config", "ProcessMonitorConfig.xml"), "<ProcessMonitorConfig><ProcessMonitorWCFPort>" + FreePort()
                + "</ProcessMonitorWCFPort><StartupMode>0</StartupMode><StartupWait>0</StartupWait><StartupDuration>100</StartupDuration>"
                + "<ShutdownDuration>100</ShutdownDuration><ServiceModeAttempts>1</ServiceModeAttempts><RestartAttempts>5</RestartAttempts>"
                + "<MaxFailedPingCount>3</MaxFailedPingCount><AllowReboot>false</AllowReboot><AppRestartAfterDays>1</AppRestartAfterDays>"
                + "<RestartDelays><Delay>1000</Delay></RestartDelays><ServiceModes><ServiceMode Name='Full'>"
                + "<Application Name='SvcA' Type='SELREFEN.Tests.ProcessMonitor.FakeProcess, SELREFEN.Tests'/></ServiceMode></ServiceModes></ProcessMonitorConfig>");
            Directory.CreateDirectory(Path.Combine(root, "Managed", "StatusScripts"));
            File.WriteAllText(Path.Combine(root, "Managed", "StatusScripts", "count.py"),
                "def Run(status):\n    return '%d up' % status.SelectNodes(\"/status/processes/process[@up='true']\").Count\n");

            FakeProcess.Slots["SvcA"] = new FakeProcess.Slot();
            var monitor = I2ServiceApp.Monitor = new I2ProcessMonitor(null);
            string address = "net.tcp://localhost:" + FreePort() + "/I2Service/";
            var host = new WCFTask(typeof(I2ServiceWCFService), typeof(II2Service), address, new NetTcpBinding());
            host.Start();
            try
            {
                monitor.Start();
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
                WaitFor(() => slot.Starts.Count == 2 && slot.Running);
                Assert.Equal(1, slot.Kills);

                service.ReceiveShutdownEvent();
                WaitFor(() => monitor.IsStopCalled && !slot.Running);
                Assert.Equal(1, slot.Stops);
            }
            finally
            {
                if (!monitor.IsStopCalled) monitor.Stop();
                host.Stop();
            }
        }
    }
}
