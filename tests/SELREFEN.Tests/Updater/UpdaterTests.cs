/*
 * Tests upgrade packages against a fresh install tree from InstallTree.Make, whose catalog holds
 * I2 1.0.0.0. Package writes a zip of a manifest and a PowerShell script into a folder. The tests
 * then install it through three paths: the I2 service after staging, InstallManager directly, or
 * the Updater executable run under mono as a separate process. Afterwards they check the install
 * catalog, the Upgrades folder, the saved updater state and the logs. Each test calls
 * InstallTree.Make before writing packages, and the install sets FindUpdates returns are disposed
 * through using.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SELREFEN.I2.FS;
using SELREFEN.I2.I2Service;
using SELREFEN.I2.Updater;
using SELREFEN.Tests.I2;
using SELREFEN.Tests.ProcessMonitor;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using Xunit;

namespace SELREFEN.Tests.Updater
{
    /// <summary>
    /// Upgrade packages (System/Upgrades/*.zip: manifest.xml and run.ps1, run by PowerShell 7) and the
    /// installed-product catalogs of an install tree copy.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Reads Configure.UpgradesFolder on every access, so it always gives the folder the
        /// current configuration names.
        /// </summary>
        private static string Upgrades { get { return Configure.UpgradesFolder; } }

        /// <summary>
        /// The zip is named after the release: "radar" gives radar.zip, and that release name is
        /// what FindUpdates and the Updater's install argument take. The manifest fragment is
        /// wrapped in &lt;ProductInstall&gt;. The default script only sets $install_result to 1,
        /// which the tests treat as a plain success.
        /// </summary>
        private static string Package(string folder, string release, string manifest, string script = "$install_result = 1")
        {
            string file = Path.Combine(folder, release + ".zip");
            // Disposing the ZipOutputStream finishes the archive and closes the file, which must
            // happen before the path is returned and read.
            using (var zip = new ZipOutputStream(File.Create(file)))
            {
                foreach (var entry in new[] { Tuple.Create("manifest.xml", "<ProductInstall>" + manifest + "</ProductInstall>"), Tuple.Create("run.ps1", script) })
                {
                    zip.PutNextEntry(new ZipEntry(entry.Item1));
                    byte[] bytes = Encoding.UTF8.GetBytes(entry.Item2);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            return file;
        }

        private static InstalledProduct Catalog(string name)
        {
            // FindProduct gives null for a product that was never installed, which the tests use
            // to show an install did not happen.
            return InstallCatalog.FindProduct(name);
        }

        // the Updater started by hand in the install tree; shutdown.exe is the recording stand-in
        private static string RunUpdater(string root, string args)
        {
            // The executable is run by mono with the install tree as its working folder; args goes
            // after the quoted path, split as the command line.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallTree.Programs, "SELREFEN.I2.Updater.exe") + "\" " + args)
            {
                WorkingDirectory = root,
                UseShellExecute = false
            };
            // MONO_IOMAP=all has Mono ignore differences in case and slash direction, so
            // Windows-style paths in the Updater resolve.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder comes first in PATH, so the Updater finds those tools before the
            // system ones; STUB_RECORD names the file, commands.log, where they record each
            // command they are given.
            info.EnvironmentVariables["PATH"] = Path.Combine(InstallTree.Shipped, "..", "stubs", "WindowsTools") + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["STUB_RECORD"] = Path.Combine(root, "commands.log");
            using (var updater = Process.Start(info))
                Assert.True(updater.WaitForExit(60000));
            // Returns the Updater's own log so tests can look for the messages it wrote.
            return File.ReadAllText(Path.Combine(root, "Logs", "SELREFEN.Updater.log"));
        }

        /// <summary>
        /// Polls every 50 ms for up to 30 seconds, then checks once more, so a condition still
        /// false at the deadline fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < end) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void AStagedUpgradeIsInstalledByTheI2ServiceWithTheApplicationsStopped()
        {
            string root = InstallTree.Make();
            // Binding to port 0 lets the system choose a free port; the listener is stopped again
            // so the process monitor can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // One service mode, Full, with one application, SvcUpgraded, of type FakeProcess; the
            // short durations and one-second restart delay keep the stop and restart quick.
            File.WriteAllText(Path.Combine(root, "Config", "ProcessMonitorConfig.xml"), "<ProcessMonitorConfig><ProcessMonitorWCFPort>" + port
                + "</ProcessMonitorWCFPort><StartupMode>0</StartupMode><StartupWait>0</StartupWait><StartupDuration>100</StartupDuration>"
                + "<ShutdownDuration>100</ShutdownDuration><ServiceModeAttempts>1</ServiceModeAttempts><RestartAttempts>5</RestartAttempts>"
                + "<MaxFailedPingCount>3</MaxFailedPingCount><AllowReboot>false</AllowReboot><AppRestartAfterDays>1</AppRestartAfterDays>"
                + "<RestartDelays><Delay>1000</Delay></RestartDelays><ServiceModes><ServiceMode Name='Full'>"
                + "<Application Name='SvcUpgraded' Type='SELREFEN.Tests.ProcessMonitor.FakeProcess, SELREFEN.Tests'/></ServiceMode></ServiceModes></ProcessMonitorConfig>");
            // The slot is registered under the application's name before the monitor starts; the
            // test reads Running, Starts and Stops from it.
            var slot = FakeProcess.Slots["SvcUpgraded"] = new FakeProcess.Slot();
            I2ServiceApp.Monitor = new I2ProcessMonitor(null);
            // The monitor runs as a task, and the test waits until the application is running
            // before it stages anything.
            SimpleApp.TaskManager.StartTask(I2ServiceApp.Monitor);
            WaitFor(() => slot.Running);

            // The requirement I2 1.0 is met by the fresh catalog; the script's path is relative,
            // so radar.txt lands under root/Managed only from the folder the script runs in.
            string zip = Package(root, "radar", "<Name>Radar</Name><Version>1.1</Version><Requires><Product version='1.0'>I2</Product></Requires>",
                "Set-Content ../../Managed/radar.txt installed\n$install_result = 1");
            // Storing and then staging under the name r1 puts the package in the pending list as
            // r1.zip.
            UpgradeJobs.storeUpgradeJob(new JobContext(), zip, "r1");
            UpgradeJobs.stageUpgradeJob(new JobContext(), "r1", false);
            Assert.Equal(new[] { "r1.zip" }, UpgradeJobs.displayUpgradesJob(new JobContext()).SelectNodes("/PendingUpgrades/Upgrade").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));

            string folder = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(root);   // the I2Service's working folder is the install tree
            try
            {
                // Installing stops the application once and starts it again, so Starts reaches 2:
                // the first start and the restart.
                new I2ServiceWCFService().InstallUpdate("r1");
                WaitFor(() => slot.Starts.Count == 2 && slot.Running);
                Assert.Equal(1, slot.Stops);
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
                // The monitor is stopped only if it is still in the task list.
                if (SimpleApp.TaskManager.Tasks.Contains(I2ServiceApp.Monitor))
                    SimpleApp.TaskManager.StopTask(I2ServiceApp.Monitor);
            }
            Assert.True(File.Exists(Path.Combine(root, "Managed", "radar.txt")));
            Assert.Equal("1.1.0.0", Catalog("Radar").VersionString);
            Assert.Contains("<Name>Radar</Name>", UpgradeJobs.getInstalledProducts(new JobContext(), "c1").OuterXml);
            // After the install, r1 no longer appears as pending.
            Assert.Empty(UpgradeJobs.displayUpgradesJob(new JobContext()).DocumentElement.ChildNodes);
        }

        [Fact]
        public void OnlyNeededAndReadyPackagesAreFoundAndThoseNotNeededAreDeleted()
        {
            InstallTree.Make();   // the catalog has I2 1.0.0.0
            Package(Upgrades, "same", "<Name>I2</Name><Version>1.0</Version>");
            Package(Upgrades, "older", "<Name>I2</Name><Version>0.9</Version>");
            Package(Upgrades, "wrongBase", "<Name>I2</Name><Version>1.2</Version><Updates><Version>0.5</Version></Updates>");
            Package(Upgrades, "update", "<Name>I2</Name><Version>1.1</Version><Updates><Version>1.0</Version></Updates>");
            Package(Upgrades, "later", "<Name>Maps</Name><Version>1.0</Version><ApplyDate>2099-01-01</ApplyDate>");
            Package(Upgrades, "needsNewerI2", "<Name>Crawl</Name><Version>1.0</Version><Requires><Product version='2.0'>I2</Product></Requires>");
            Package(Upgrades, "needsI2", "<Name>Radar</Name><Version>1.0</Version><Requires><Product version='1.0'>I2</Product></Requires>");
            Package(Upgrades, "needsRadar", "<Name>Sky</Name><Version>1.0</Version><Requires><Product version='1.0'>Radar</Product></Requires>");

            // Only needsI2 (its I2 1.0 requirement is met) and update (it updates the installed
            // 1.0) are found. wrongBase updates 0.5, later has a future ApplyDate, needsNewerI2
            // wants I2 2.0 and needsRadar wants an uninstalled product.
            using (var installs = InstallManager.FindUpdates(false))
                Assert.Equal(new[] { "needsI2.zip", "update.zip" }, installs.Select(i => i.Name).OrderBy(n => n));
            // Packages at or below the installed version, same at 1.0 and older at 0.9, are
            // deleted.
            Assert.False(File.Exists(Path.Combine(Upgrades, "same.zip")));
            Assert.False(File.Exists(Path.Combine(Upgrades, "older.zip")));
            // A package not yet due is kept for a later run, even though it is not found.
            Assert.True(File.Exists(Path.Combine(Upgrades, "later.zip")));

            // a release whose requirement another package supplies: that one comes first
            using (var installs = InstallManager.FindUpdates(false, "needsRadar"))
                Assert.Equal(new[] { "needsI2.zip" }, installs.Select(i => i.Name));
            // force installs what is not ready
            using (var installs = InstallManager.FindUpdates(true, "later"))
                Assert.Equal(new[] { "later.zip" }, installs.Select(i => i.Name));
        }

        [Fact]
        public void TheResultIsTheScriptsInstallResultUnlessTheScriptHadErrors()
        {
            InstallTree.Make();
            // Crawl 1.0 is in the catalog first, so the failed Crawl install below can be seen to
            // keep that version in its history.
            InstallCatalog.UpdateProduct("Crawl", new Version(1, 0), true, DateTime.Now);
            // Every package has version 2.0 and the given script; each call installs it with the
            // second argument false.
            Func<string, string, InstallResult> apply = (name, script) =>
            {
                return InstallManager.InstallUpdate(new Install(Package(Upgrades, name, "<Name>" + name + "</Name><Version>2.0</Version>", script)), false);
            };

            // A Write-Error in the script turns the reported 4 into SuccessWithScriptErrors; the
            // product is still cataloged as valid and its zip is removed.
            Assert.Equal(InstallResult.SuccessWithScriptErrors, apply("Partly", "Write-Error 'one step failed'\n$install_result = 4"));
            Assert.True(Catalog("Partly").Valid);
            Assert.False(File.Exists(Path.Combine(Upgrades, "Partly.zip")));
            Assert.Equal(InstallResult.SuccessWithReboot, apply("Reboot", "$install_result = 2"));
            Assert.Equal(InstallResult.Failure, apply("Crawl", "Copy-Item missing.xml ../../Managed/\n$install_result = 1"));
            Assert.False(Catalog("Crawl").Valid);
            Assert.Equal("1.0.0.0", Catalog("Crawl").History.Single().VersionString);
            Assert.True(File.Exists(Path.Combine(Upgrades, "Crawl.zip")));
            // A script that never sets $install_result, or sets a value such as 9, fails, and the
            // product is never cataloged.
            Assert.Equal(InstallResult.Failure, apply("NoResult", "Write-Output 'nothing set'"));
            Assert.Equal(InstallResult.Failure, apply("OutOfRange", "$install_result = 9"));
            Assert.Null(Catalog("NoResult"));
        }

        [Fact]
        public void AnUnchangedUpgradesFolderIsOnlySearchedEveryTenthRun()
        {
            string root = InstallTree.Make();
            Package(Upgrades, "radar", "<Name>Radar</Name><Version>1.0</Version>");
            // The snapshot is taken with radar.zip already there, so the folder counts as
            // unchanged; with the counter at 10 the run skips the search.
            FolderSnapshot.Create(Upgrades, "*.zip").Counter = 10;

            Assert.Contains("No install needed (per folder snapshot)", RunUpdater(root, "install"));
            Assert.Null(Catalog("Radar"));

            // With the counter at 19 the next run searches and installs, which matches a search on
            // every tenth run.
            FolderSnapshot.Load(Upgrades).Counter = 19;
            RunUpdater(root, "install");
            Assert.True(Catalog("Radar").Valid);
        }

        [Fact]
        public void AnInstallThatNeedsARebootGoesOnFromTheSavedStateAfterTheRestart()
        {
            string root = InstallTree.Make();
            // The first run reports 3 and the run after the restart reports 1; the script tells
            // the two apart by $continueFlag.
            Package(Upgrades, "driver", "<Name>Driver</Name><Version>2.0</Version>",
                "if ($continueFlag -eq 'True') { $install_result = 1 } else { $install_result = 3 }");

            RunUpdater(root, "install driver");
            // A result of 3 makes the Updater restart the machine through the recorded shutdown
            // command, after saving its state.
            Assert.Equal("shutdown.exe /r /t 0", File.ReadAllText(Path.Combine(root, "commands.log")).Trim());
            // The saved state names the release, holds the one package in progress and counts one
            // reboot; Driver is not cataloged yet.
            var state = new UpdaterState();
            Assert.True(state.Load());
            Assert.Equal(1, state.RebootCount);
            Assert.Equal("driver", state.ReleaseName);
            Assert.Equal(new[] { "driver.zip" }, state.InProgress);
            Assert.Null(Catalog("Driver"));

            // An empty release name with continue set to true makes the Updater take the release
            // from the saved state; after the install, Load returns false because no state is
            // left.
            Assert.Contains("Continuing with install", RunUpdater(root, "install \"\" true"));
            Assert.True(Catalog("Driver").Valid);
            Assert.False(state.Load());
        }

        [Fact]
        public void AForcedInstallIsStillForcedWhenItGoesOnAfterTheRestart()
        {
            string root = InstallTree.Make();
            // An ApplyDate far in the future means only a forced install will take this package.
            Package(Upgrades, "driver", "<Name>Driver</Name><Version>2.0</Version><ApplyDate>2099-01-01</ApplyDate>",
                "if ($continueFlag -eq 'True') { $install_result = 1 } else { $install_result = 3 }");

            RunUpdater(root, "install driver false force");
            Assert.Null(Catalog("Driver"));
            // The continuing run passes no force argument, yet Driver is installed, so the force
            // setting must come from the saved state.
            RunUpdater(root, "install \"\" true");
            Assert.True(Catalog("Driver").Valid);
        }

        [Fact]
        public void ARequirementWithoutVersionIsMetByAnyPackageOfTheProduct()
        {
            InstallTree.Make();   // the catalog has I2 1.0.0.0
            Package(Upgrades, "radar", "<Name>Radar</Name><Version>1.0</Version><Requires><Product version='1.0'>I2</Product></Requires>");
            // Sky's requirement names Radar with no version, and the radar package supplies it, so
            // asking for sky returns radar.zip alone.
            Package(Upgrades, "sky", "<Name>Sky</Name><Version>1.0</Version><Requires><Product>Radar</Product></Requires>");

            using (var installs = InstallManager.FindUpdates(false, "sky"))
                Assert.Equal(new[] { "radar.zip" }, installs.Select(i => i.Name));
        }

        [Fact]
        public void PackagesThatRequireEachOtherAreResolvedWithoutEndlessSearch()
        {
            InstallTree.Make();
            Package(Upgrades, "maps", "<Name>Maps</Name><Version>1.0</Version><Requires><Product version='1.0'>Crawl</Product></Requires>");
            // Maps and Crawl each require the other and neither is installed, so nothing can come
            // first; the search ends with an empty set.
            Package(Upgrades, "crawl", "<Name>Crawl</Name><Version>1.0</Version><Requires><Product version='1.0'>Maps</Product></Requires>");

            using (var installs = InstallManager.FindUpdates(false, "maps"))
                Assert.Empty(installs);
        }
    }
}
