/*
 * Implements upgrade jobs around two folders under the system root. storeUpgradeJob moves an
 * uploaded file into Upgrades\Pending as releaseName.zip, stageUpgradeJob moves it from there into
 * Upgrades\, and installUpgradesJob or an immediate stage asks the I2 service to install over a
 * net.tcp channel. displayUpgradesJob lists the zips in Upgrades\, and cancelUpgradesJob deletes a
 * release from either folder. getInstalledProducts merges every catalog XML into one document,
 * with an error document in place of any file that fails to load. releaseFilePath builds every
 * release path these jobs touch.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.FS;
using SELREFEN.I2.FS.StarBundle;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.ProcessMonitor;
using SELREFEN.SE.Audio;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using SELREFEN.Util.Logging;
using Config = SELREFEN.I2.Util.Config;


namespace SELREFEN.I2.FS
{
    /// <summary>
    /// Handles registering of job handlers for upgrade commands
    /// </summary>
    public static class UpgradeJobs
    {
        // build a doc holding the error for the given file
        internal static XmlDocument buildErrorNode(string file, string error)
        {
            // The text reads, for example, "GetInstalledProductsJob: Error reading C:\x.xml : "
            // followed by the exception message; it is logged and also placed in the document.
            string errorMessage = String.Format("GetInstalledProductsJob: Error reading {0} : {1}", file, error);
            Log.Error(errorMessage);

            XmlDocument newDoc = new XmlDocument();
            // The resulting shape is Errors > Error > Message, so the merged catalog gets an
            // Errors element where that file's own root would have been.
            XmlElement newDocEltendErrors = newDoc.CreateElement("Errors");
            XmlNode newDocEltendErrorsend = newDoc.AppendChild(newDocEltendErrors);
            XmlElement newDocEltendError = newDoc.CreateElement("Error");
            {
                XmlElement newDocEltendErrorMessage = newDoc.CreateElement("Message");
                XmlNode newDocEltendErrorMessagend = newDoc.CreateTextNode(errorMessage);
                newDocEltendErrorMessage.AppendChild(newDocEltendErrorMessagend);
                XmlNode newDocEltendErrorendMessag = newDocEltendError.AppendChild(newDocEltendErrorMessage);
            }
            XmlNode newDocEltendErrorend = newDocEltendErrorsend.AppendChild(newDocEltendError);
            return newDoc;
        }

        // full path of a release's zip file, which must lie within the given folder
        private static string releaseFilePath(string folder, string releaseName)
        {
            string root = Path.GetFullPath(folder);
            // The trailing separator makes the prefix check below match whole folder names;
            // without it, a root of "C:\S\Upgrades" would also accept "C:\S\UpgradesOld\x.zip".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string path = Path.GetFullPath(Path.Combine(root, releaseName + ".zip"));
            // GetFullPath resolves ".." segments, so a name such as "..\x" lands outside root and
            // is rejected; the comparison ignores case.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid ReleaseName");
            }
            return path;
        }

        // load doc from file-system, fallback to creating a doc with error
        internal static XmlDocument getInstalledProductOrErrorDoc(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                return doc;
            }
            catch (Exception ex)
            {
                // Any load failure, from a missing file to malformed XML, becomes an error
                // document instead of stopping the other files.
                return buildErrorNode(file, ex.Message); ;
            }
        }

        [JobFactory("getInstalledProducts", JobQueue.IBossIo)]
        [JobFactorySummary("Get Installed Products", "Gets products from the System\\Upgrades\\Catalogs.")]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public static XmlDocument getInstalledProducts(
            JobContext context,
            [JobFuncParameter("IBOSS command ID.", "", true)] string commandId)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("SystemUpgradeCatalogs"));
            // The function object holds the new document and its root, and appends each loaded
            // document's root element under SystemUpgradeCatalogs.
            FSharpFunc<XmlDocument, Unit> addDocToDocFn = new addDocToDocFn(doc, root);

            // fold docs into doc
            FSharpFunc<XmlDocument, Unit> fn = addDocToDocFn;
            string[] files = Directory.GetFiles(Config.UpgradesCatalogRoot, "*.xml");
            if (files == null) { throw new ArgumentNullException("array"); }
            int length = files.Length;
            XmlDocument[] array = new XmlDocument[length];
            for (int i = 0, loopTo = length - 1; i <= loopTo; i++)
                array[i] = getInstalledProductOrErrorDoc(files[i]);
            SeqModule.Iterate(fn, ArrayModule.ToSeq(array));

            // complete command
            return JobCommon.completeCommand(commandId, true, doc);
        }

        [JobFactory("cancelUpgrade", JobQueue.Low)]
        [JobFactorySummary("Cancel Upgrade", "Removes a stored or staged new release.", JobCategory.Universal)]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public static void cancelUpgradesJob(JobContext context,
            [JobFuncParameter("Release to cancel.", "")] string releaseName)
        {
            // Only an exact empty string is rejected here; other names go through releaseFilePath,
            // which throws for names that resolve outside the folder.
            if (string.Equals(releaseName, string.Empty))
            {
                throw new Exception("ReleaseName required");
            }

            // The pending copy and the staged copy are each removed when present; a release found
            // in neither folder is not an error.
            string stagedFile = releaseFilePath(Path.Combine(Config.SystemRoot, @"Upgrades\Pending\"), releaseName);
            string upgradeFile = releaseFilePath(Path.Combine(Config.SystemRoot, @"Upgrades\"), releaseName);
            if (File.Exists(stagedFile))
            {
                File.Delete(stagedFile);
            }
            if (File.Exists(upgradeFile))
            {
                File.Delete(upgradeFile);
            }
        }

        [JobFactory("displayUpgrades", JobQueue.IBossIo)]
        [JobFactorySummary("Display Upgrades", "Displays a list of pending upgrades.", JobCategory.Universal)]
        [JobFactorySecurity(JobSecurityLevel.Medium)]
        public static XmlDocument displayUpgradesJob(JobContext context)
        {
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("PendingUpgrades"));

            // Only staged releases in Upgrades\ are listed, not those still in Pending.
            string upgradeRoot = Path.Combine(Config.SystemRoot, @"Upgrades\");
            var addRecordToDoc = new addRecordToDoc(root);
            var upgradeFiles = Directory.GetFiles(upgradeRoot, "*.zip");
            ListModule.Iterate(addRecordToDoc, SeqModule.ToList(upgradeFiles));

            return doc;
        }

        [JobFactory("storeUpgrade", JobQueue.Low)]
        [JobFactorySummary("Store Upgrade", "Puts the upgrade file to Managed\\System\\Upgrades\\Pending directory", JobCategory.Universal)]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public static void storeUpgradeJob(
            JobContext context,
            [JobFuncParameter("Path to filename to store.", "")] string file,
            [JobFuncParameter("New filename to store as.", "")] string releaseName)

        {
            if (string.Equals(releaseName, string.Empty))
            {
                throw new Exception("ReleaseName required");
            }

            string upgradeRoot = Path.Combine(Config.SystemRoot, @"Upgrades\Pending\");
            string upgradeFile = releaseFilePath(upgradeRoot, releaseName);
            // releaseFilePath only computes a path, so the Pending folder may still need to be
            // created before the move.
            if (!Directory.Exists(upgradeRoot))
            {
                Directory.CreateDirectory(upgradeRoot);
            }

            if (File.Exists(upgradeFile))
            {
                File.Delete(upgradeFile);
            }
            File.Move(file, upgradeFile);
        }

        [JobFactory("stageUpgrade", JobQueue.Low)]
        [JobFactorySummary("Stage Upgrade", "Stages new release.", JobCategory.Universal)]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public static void stageUpgradeJob(
            JobContext context,
            [JobFuncParameter("Release to stage.", "")] string releaseName,
            [JobFuncParameter("Install Immediately?", false)] bool installImmediately)
        {
            if (string.Equals(releaseName, string.Empty))
            {
                throw new Exception("ReleaseName required");
            }

            string stagingFile = releaseFilePath(Path.Combine(Config.SystemRoot, @"Upgrades\Pending\"), releaseName);
            string upgradeFile = releaseFilePath(Path.Combine(Config.SystemRoot, @"Upgrades\"), releaseName);
            if (File.Exists(upgradeFile))
            {
                File.Delete(upgradeFile);
            }
            // File.Move throws if the release was never stored in Pending; by then any earlier
            // staged copy has already been deleted.
            File.Move(stagingFile, upgradeFile);

            if (installImmediately)
            {
                string remotingUri = Config.I2Service.RemotingUri;
                // InstallUpdate receives this release's name, whereas installUpgradesJob calls
                // InstallUpdates with no name.
                II2Service service = ChannelFactory<II2Service>.CreateChannel(new NetTcpBinding(), new EndpointAddress(new Uri(remotingUri)));
                service.InstallUpdate(releaseName);
            }
        }

        [JobFactory("installUpgrades", JobQueue.Low)]
        [JobFactorySummary("Install Upgrades", "Installs new releases.", JobCategory.Universal)]
        [JobFactorySecurity(JobSecurityLevel.Medium)]
        public static void installUpgradesJob(JobContext context)
        {
            string remotingUri = Config.I2Service.RemotingUri;
            II2Service service = ChannelFactory<II2Service>.CreateChannel(new NetTcpBinding(), new EndpointAddress(new Uri(remotingUri)));
            service.InstallUpdates();
        }

        // appends the root element of each doc to the root node of the target doc
        internal class addDocToDocFn : FSharpFunc<XmlDocument, Unit>
        {
            public XmlDocument doc;
            public XmlNode root;

            internal addDocToDocFn(XmlDocument doc, XmlNode root)
            {
                this.doc = doc;
                this.root = root;
            }

            public override Unit Invoke(XmlDocument source)
            {
                // ImportNode deep-copies the source root into the target document; AppendChild
                // needs this because a node from another document cannot be appended directly.
                XmlNode imported = root.AppendChild(doc.ImportNode(source.DocumentElement, true));
                // Null stands for the F# unit value.
                return null;
            }
        }

        // appends an Upgrade element with the file's name
        internal class addRecordToDoc : FSharpFunc<string, Unit>
        {
            public XmlNode root;

            internal addRecordToDoc(XmlNode root)
            {
                this.root = root;
            }

            public override Unit Invoke(string file)
            {
                // Only the file name, such as "R1.zip", becomes the Upgrade element's text, not
                // the full path.
                XmlNode record = XmlProcessor.appendTextElement(root, "Upgrade", Path.GetFileName(file));
                return null;
            }
        }
    }
}
