/*
 * Stages star bundle zips in a new install tree copy, runs the star bundle jobs and checks several
 * results. These are the files that land in the managed root, the bundles left pending, the
 * recorded file versions and the events written. Root builds the tree and points the static
 * EventLogger at its event folder. Stage, StageAt and Bundle write a zip whose first entry is a
 * Manifest.xml built from FileAction elements, followed by name and content pairs. Within a test
 * the order of staging and Apply calls matters, since the versions one apply records decide what
 * the next accepts. The provisioning tests start the Executioner, the provisioning server and
 * prov.exe under mono from the tree and stop them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using SELREFEN.I2.FS;
using SELREFEN.I2.FS.StarBundle;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using Xunit;

namespace SELREFEN.Tests.StarBundles
{
    /// <summary>
    /// Star bundles staged in a copy of the install tree and applied by the star bundle jobs.
    /// </summary>
    public class StarBundleTests
    {
        /// <summary>
        /// The test that uses this flags shape shows the pre-process hook succeeding on it; the
        /// failing-hook test uses a shape without the Flags wrapper.
        /// </summary>
        private const string GoodFlags = "<StarFlags><Flags><Flag>Domestic_Universe</Flag></Flags></StarFlags>";

        /// <summary>
        /// src defaults to dest, so the zip entry name matches the destination path unless another
        /// source entry is named.
        /// </summary>
        private static string Action(string action, string dest, string lastModified, string src = null) =>
            $"<FileAction action='{action}' src='{src ?? dest}' dest='{dest}' lastModified='{lastModified}'/>";

        /// <summary>
        /// A bundle in Staging: its manifest's actions and the entries (name, content, ...).
        /// </summary>
        private static void Stage(string name, string actions, params string[] entries) => StageAt(name, "", actions, entries);

        /// <summary>
        /// An empty applyTime applies the bundle on the next Apply; a future time keeps it pending,
        /// as Managed_9 shows.
        /// </summary>
        private static void StageAt(string name, string applyTime, string actions, params string[] entries) =>
            Bundle(Path.Combine(Config.StarBundleStaging, name + ".zip"), applyTime, actions, entries);

        /// <summary>
        /// entries must come in name, content pairs, since entries[i + 1] is read for each even i.
        /// </summary>
        private static void Bundle(string file, string applyTime, string actions, params string[] entries)
        {
            // The version in the manifest is the zip's file name, such as "Managed_2".
            string name = Path.GetFileNameWithoutExtension(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var zip = new ZipOutputStream(File.Create(file)))
            {
                // The manifest is put first, as the first name, content pair.
                entries = new[] { "Manifest.xml", $"<StarBundle type='Managed' version='{name}' applyTime='{applyTime}'>{actions}</StarBundle>" }.Concat(entries).ToArray();
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(entries[i]));
                    byte[] bytes = Encoding.UTF8.GetBytes(entries[i + 1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static void Apply() => StarBundleJobs.applyStarBundles(new JobContext());

        private static string Managed(string path) => Path.Combine(Config.ManagedRoot, path);

        /// <summary>
        /// Event files are sorted by name before filtering, so Last() in the hook test picks the
        /// latest-named matching event.
        /// </summary>
        private static XmlElement[] Events(string type) =>
            Directory.GetFiles(Config.EventRoot).OrderBy(f => f).Select(f => { var d = new XmlDocument(); d.Load(f); return d.DocumentElement; })
                .Where(e => e.GetAttribute("type") == type).ToArray();

        private static string Root()
        {
            string root = InstallTree.Make();
            // EventFolder is static and other tests change it, so each test sets it again for its
            // own tree.
            EventLogger.EventFolder = Config.EventRoot;
            Directory.CreateDirectory(Config.EventRoot);
            return root;
        }

        [Fact]
        public void BundlesApplyInOrderWhenTheirTimeHasComeAndSkipFileVersionsAppliedAlready()
        {
            Root();
            // Trace: Managed_1 adds a.txt at version 2024. Managed_2's update of a.txt carries
            // 2023, older than the recorded version, so a.txt stays "one", while b.txt is still
            // added. Managed_9's apply time is tomorrow, so it stays pending.
            Stage("Managed_1", Action("Add", "Themes/T/a.txt", "2024-01-01T00:00:00"), "Themes/T/a.txt", "one");
            Stage("Managed_2", Action("Update", "Themes/T/a.txt", "2023-01-01T00:00:00", "old.txt") + Action("Add", "Themes/T/b.txt", "2024-01-01T00:00:00"), "old.txt", "older", "Themes/T/b.txt", "b");
            StageAt("Managed_9", DateTime.Now.AddDays(1).ToString("s"), Action("Add", "Themes/T/c.txt", "2024-01-01T00:00:00"), "Themes/T/c.txt", "c");
            Apply();
            Assert.Equal("one", File.ReadAllText(Managed("Themes/T/a.txt")));
            Assert.Equal("b", File.ReadAllText(Managed("Themes/T/b.txt")));
            Assert.Equal(new[] { "Managed_9" }, StarBundleManager.listPendingStarBundles());

            // A reset version lets the older file in; a delete removes the file and its folder.
            string reset = Path.Combine(Config.StarBundleStaging, "reset.xml");
            File.WriteAllText(reset, "<ResetFileVersions type='Managed'><File name='Themes/T/a.txt'/><File name='Themes/T/new.txt'/></ResetFileVersions>");
            // After the reset, a.txt has no recorded version, so the 2023 update in Managed_3 is
            // accepted.
            StarBundleJobs.resetStarBundleVersions(new JobContext(), reset);
            Stage("Managed_3", Action("Update", "Themes/T/a.txt", "2023-01-01T00:00:00", "old.txt"), "old.txt", "older");
            Apply();
            Assert.Equal("older", File.ReadAllText(Managed("Themes/T/a.txt")));
            // Both files get delete actions at 2025; once they are gone the emptied Themes/T
            // folder is removed as well.
            Stage("Managed_4", Action("Delete", "Themes/T/a.txt", "2025-01-01T00:00:00") + Action("Delete", "Themes/T/b.txt", "2025-01-01T00:00:00"));
            Apply();
            Assert.False(Directory.Exists(Managed("Themes/T")));
            XmlDocument versions = StarBundleManager.listFileVersions("Managed");
            // Deleted files keep a version record with deleted True and the delete's version.
            Assert.Equal(new[] { "Themes/T/a.txt 2025-01-01T00:00:00 True", "Themes/T/b.txt 2025-01-01T00:00:00 True" },
                versions.SelectNodes("ManagedVersions/FileVersion").Cast<XmlElement>().Select(v => $"{v.GetAttribute("name")} {v.GetAttribute("version")} {v.GetAttribute("deleted")}").OrderBy(v => v));
        }

        [Fact]
        public void PreProcessorsRunOnlyOnTheWholeRelativePathTheyName()
        {
            Root();
            // Only the first action names exactly Config/StarFlags.xml; the same name under
            // Themes/ and the ".old" name must not run the hook, so exactly one pre-process event
            // is expected.
            Stage("Managed_1",
                Action("Update", "Config/StarFlags.xml", "2024-01-01T00:00:00") + Action("Add", "Themes/Config/StarFlags.xml", "2024-01-01T00:00:00") + Action("Add", "Config/StarFlags.xml.old", "2024-01-01T00:00:00"),
                "Config/StarFlags.xml", GoodFlags, "Themes/Config/StarFlags.xml", GoodFlags, "Config/StarFlags.xml.old", GoodFlags);
            Apply();
            XmlElement hook = Assert.Single(Events("bundle-pre-process-end"));
            Assert.Equal("Config/StarFlags.xml StarBundleProcessors.SfPreProcessing True",
                $"{hook.GetAttribute("fileName")} {hook.GetAttribute("scriptName")} {hook.GetAttribute("success")}");
            Assert.True(File.Exists(Managed("Themes/Config/StarFlags.xml")));
        }

        [Fact]
        public void ABundleWhoseHookFailsIsKeptOrDeletedAsTheConfigSays()
        {
            Root();
            // The setting is static, so it is saved here and put back in finally for later tests.
            bool delete = Config.DeleteStarBundleOnHookFailure;
            try
            {
                foreach (bool deleteOnFailure in new[] { false, true })
                {
                    Config.DeleteStarBundleOnHookFailure = deleteOnFailure;
                    string name = "Managed_" + deleteOnFailure;
                    // a later version of other bad flags each time, so the hook checks it again
                    Stage(name, Action("Update", "Config/StarFlags.xml", deleteOnFailure ? "2024-01-02T00:00:00" : "2024-01-01T00:00:00"), "Config/StarFlags.xml", $"<StarFlags><Flag>{name}</Flag></StarFlags>");
                    Apply();
                    // Either way the failed bundle leaves the pending list; it is kept among the
                    // invalid bundles only when deleting is off.
                    Assert.Empty(StarBundleManager.listPendingStarBundles());
                    Assert.Equal(!deleteOnFailure, File.Exists(Path.Combine(Config.StarBundleInvalidBundles, name + ".zip")));
                    Assert.Equal("False", Events("bundle-pre-process-end").Last().GetAttribute("success"));
                }
            }
            finally
            {
                Config.DeleteStarBundleOnHookFailure = delete;
            }
        }

        [Fact]
        public void ChangeHeadendIdBootstrapsTheNewIdOnlyWhenTheOldOneIsCurrent()
        {
            string root = Root();
            string file = Path.Combine(root, "change.xml");
            // 999999 is not the current id, so the job changes nothing and the id stays 000001.
            File.WriteAllText(file, "<ChangeHeadend oldHeadendId='999999' newHeadendId='H42'/>");
            ProvisionHeadend.changeHeadendIdJob(new JobContext(), file);
            Assert.Equal("000001", new MachineConfigManager().GetHeadendId());

            File.WriteAllText(file, "<ChangeHeadend oldHeadendId='000001' newHeadendId='H42'/>");
            // The restart that follows goes to the Executioner, which need not run here.
            Record.Exception(() => ProvisionHeadend.changeHeadendIdJob(new JobContext(), file));
            Assert.Equal("H42", new MachineConfigManager().GetHeadendId());
            // The change is logged as one identity-change event naming headendId with its old and
            // new values.
            XmlElement change = (XmlElement)Assert.Single(Events("identity-change")).SelectSingleNode("change");
            Assert.Equal("headendId 000001 H42", $"{change.GetAttribute("name")} {change.GetAttribute("old-value")} {change.GetAttribute("new-value")}");
        }
    
        [Fact]
        public void ProvUniverseStagesAndAppliesTheManagedBundleOfTheProvisioningServer()
        {
            string root = Root();
            string server = Path.Combine(root, "ProvServer");
            // The managed bundle sits in the server folder under universe/U1/managed, where the
            // provisioning server offers it.
            Bundle(Path.Combine(server, "universe", "U1", "managed", "Managed_7.zip"), "", Action("Add", "Themes/U1/u.txt", "2024-01-01T00:00:00"), "Themes/U1/u.txt", "universe");
            using (var executioner = InstallTree.Mono("SELREFEN.Executioner.exe", "/c Config/I2AppConfig.xml", root))
            using (var provServer = InstallTree.Mono("StarProvisioningServer.exe", "\"" + server + "\"", root))
            {
                try
                {
                    // A fixed three-second wait gives the two processes time to start; readiness
                    // is not checked.
                    Thread.Sleep(3000);
                    using (var prov = InstallTree.Mono("prov.exe", "universe -u U1 -l 127.0.0.1 -r 127.0.0.1 -m -t 1", root))
                    {
                        // Stdout is read to the end before WaitForExit, so a full output pipe
                        // cannot stall prov.exe.
                        prov.StandardOutput.ReadToEnd();
                        prov.WaitForExit();
                    }
                    string file = Managed("Themes/U1/u.txt");
                    // Polls up to 50 times at 100 ms, about five seconds, for the job to apply the
                    // bundle.
                    for (int i = 0; i < 50 && !File.Exists(file); i++) Thread.Sleep(100);
                    Assert.Equal("universe", File.ReadAllText(file));
                    // Applying the universe also adds U1 to the machine flags.
                    Assert.Contains("U1", new MachineConfigManager().GetFlags());
                }
                finally
                {
                    executioner.Kill();
                    // SIGTERM: the stand-in stops its FTP server too.
                    Process.Start("kill", "-TERM " + provServer.Id).WaitForExit();
                    // Waits up to five seconds for the server to exit after the signal.
                    provServer.WaitForExit(5000);
                }
            }
        }

        [Fact]
        public void ProvUniverseEndsWhenADataArchiveOfTheProvisioningServerIsCorrupt()
        {
            string root = Root();
            string data = Path.Combine(root, "ProvServer", "universe", "U1", "data");
            Directory.CreateDirectory(data);
            // The data archive holds plain text, so opening it as a zip fails.
            File.WriteAllText(Path.Combine(data, "Data_7.zip"), "not a zip");
            using (var executioner = InstallTree.Mono("SELREFEN.Executioner.exe", "/c Config/I2AppConfig.xml", root))
            using (var provServer = InstallTree.Mono("StarProvisioningServer.exe", "ProvServer", root))
            {
                try
                {
                    Thread.Sleep(3000);
                    using (var prov = InstallTree.Mono("prov.exe", "universe -u U1 -l 127.0.0.1 -r 127.0.0.1 -d", root))
                    {
                        // Waits up to 60 seconds; a process that has not ended is killed before
                        // the assert, so it does not outlive the test.
                        bool ended = prov.WaitForExit(60000);
                        if (!ended) prov.Kill();
                        Assert.True(ended);
                    }
                }
                finally
                {
                    executioner.Kill();
                    Process.Start("kill", "-TERM " + provServer.Id).WaitForExit();
                    provServer.WaitForExit(5000);
                }
            }
        }
    }
}
