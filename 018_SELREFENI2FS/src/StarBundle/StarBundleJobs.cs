using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2;
using SELREFEN.I2.FS;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// This class defines all the StarBundle related jobs that are available in the JobFactory.
    /// applyStarBundle:
    ///         This one command processes all the pending bundles.
    /// clearStarBundle(Managed|Changeset:
    ///         This one will clear the [Type]Version.xml file to it's empty value.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class StarBundleJobs
    {

        internal static void proc(JobContext context, StarBundleInfo.BundleInfo sbi)
        {
            try
            {
                var processed = StarBundleManager.processBundle(context, sbi);

                // The sandbox is cleaned before the bundle file is deleted or moved, whichever way
                // processing went.
                Util.cleanUpSandbox();

                if (processed)
                {
                    // Only a successfully processed bundle is deleted; a failed one is kept in the
                    // invalid directory for inspection.
                    File.Delete(sbi.path);
                }
                else //did not process successfully so we should move the file to a sub dir for info and continue with the loop
                {
                    StarBundleInfo.moveInvalidStarBundleInvalid(sbi.path);
                }

            }
            catch (Exception e)
            {
                // The bundle is moved aside even when the exception came after a partial run, so
                // the next applyStarBundle pass does not pick the same bundle up again.
                JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("Exception processing starbundle %s %A")).Invoke(sbi.path).Invoke(e);
                //Just in case anything hasn't already been moved
                StarBundleInfo.moveInvalidStarBundleInvalid(sbi.path);
            }

        }

        
        [JobFactory("applyStarBundle", JobQueue.Standard)]
        [JobFactorySummary("Apply StarBundle", "Apply pending StarBundles if the time has come", JobCategory.StarBundles)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void applyStarBundles(JobContext context)
        {
            // this executes each starbundle which is ready
            ListModule.Iterate(FuncConvert.ToFSharpFunc<StarBundleInfo.BundleInfo>(delegate(StarBundleInfo.BundleInfo sbi)
                {
                    // Each bundle is handled in its own try block inside proc, so one failing
                    // bundle does not stop the rest of the list.
                    StarBundleJobs.proc(context, sbi);
                }), ListModule.Choose(FuncConvert.ToFSharpFunc<string, FSharpOption<StarBundleInfo.BundleInfo>>(StarBundleInfo.isBundleReady), Util.getStagedBundles()));
        }

        
        [JobFactory("clearStarBundle", JobQueue.Standard)]
        [JobFactorySummary("Clear StarBundle", "Removes all entries from [Type]Version.xml file and sets it back to empty Versions", JobCategory.StarBundleMaintenance)]
        public static void clearStarBundle(JobContext context, [JobFuncParameter("Type of the bundle (Changeset or Managed).", "")] string bundleType)
        {
            // The destination root is resolved before the fold so every version's file is deleted
            // relative to the same directory.
            var destRoot = Util.getDestinationRoot(bundleType);

            //grab the version information
            var toDelete = VersionInfo.getAllVersionsOnDisk(bundleType);

            //define our deleter helper function
            var del = FuncConvert.ToFSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>>((FSharpList<VersionInfo.Version> acc) => FuncConvert.ToFSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>((VersionInfo.Version ver) =>
                {
                    try
                    {
                        JobCommon.logDebug<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("deleting file %s")).Invoke(ver.Name);
                        File.Delete(Path.Combine(destRoot, ver.Name));                           
                        return acc;
                    }
                    catch (Exception ex)
                    {
                        JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("could not delete file %s with exception %A")).Invoke(ver.Name).Invoke(ex);
                        // A failed deletion keeps its entry so the version record still matches
                        // the file left behind. Cons prepends, so kept entries end up in reverse
                        // of their order in toDelete.
                        return FSharpList<VersionInfo.Version>.Cons(ver, acc);
                    }
                }));

            // The fold starts from an empty list and keeps only versions whose file could not be
            // deleted, so the saved list holds exactly the entries still on disk; if every
            // deletion succeeds the saved list is empty.
            var newVers = ListModule.Fold(del, FSharpList<VersionInfo.Version>.Empty, toDelete);

            //actually do the saving
            VersionInfo.saveVersions(bundleType, newVers);
        }

        [JobFactory("resetAllStarBundleVersions", JobQueue.Standard)]
        [JobFactorySummary("Reset All StarBundle Versions", "Reset the StarBundle Versions for all files in the specified catalog type.", JobCategory.StarBundleMaintenance)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void resetAllStarBundleVersions(JobContext context,
            [JobFuncParameter("StarBundle Type.", "")] string bType)
        {
            //grab the version information
            var curr = VersionInfo.getAllVersionsOnDisk(bType);
            var newVers = ListModule.Map(FuncConvert.ToFSharpFunc<VersionInfo.Version, VersionInfo.Version>(delegate(VersionInfo.Version ver)
            {
                // Every entry keeps its file name but gets version "0", the false flag and the
                // current local time in a 12-hour format, e.g. "03/07/2024 02:05:09 PM".
                return new VersionInfo.Version(ver.Name, "0", false, System.DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt"));
            }), curr);

            VersionInfo.saveVersions(bType, newVers);
        }
        
        [JobFactory("resetStarBundleVersions", JobQueue.Standard)]
        [JobFactorySummary("Reset StarBundle Versions", "Resets specific entries from [Type]Version.xml as specified in the reset XML file", JobCategory.StarBundleMaintenance)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void resetStarBundleVersions(JobContext context,
            [JobFuncParameter("Reset file.", "")] string file)
        {
            // load the reset doc and determine the type (versionKind)
            var thingToReset = new XmlDocument();
            // With the resolver cleared the loaded reset file cannot pull in external DTDs or
            // entities.
            thingToReset.XmlResolver = null;
            thingToReset.Load(file);
            // The root element's type attribute selects which version set is read and written, so
            // it must name a valid bundle type.
            var versionToBeReset = XmlUtil.GetAttr(thingToReset.DocumentElement, "type");
            //grab the version information
            var currentVersions = VersionInfo.getAllVersionsOnDisk(versionToBeReset);

            var checkForExists = FuncConvert.ToFSharpFunc<VersionInfo.Version, bool>((VersionInfo.Version rv) => ListModule.Exists(FuncConvert.ToFSharpFunc<VersionInfo.Version, bool>((VersionInfo.Version vo) => string.Equals(vo.Name, rv.Name)), currentVersions));


            // The path is relative to the document node, so the root element has to be
            // ResetFileVersions for any File node to match.
            var vers = thingToReset.SelectNodes("ResetFileVersions/File");
            // Reset entries are built from each File node's name attribute, duplicates by name are
            // dropped keeping the first, and names not already present in the current versions are
            // filtered out, so a reset file can never add new files.
            var resetList = SeqModule.ToList(
                SeqModule.Filter(checkForExists,
                    SeqModule.DistinctBy(FuncConvert.ToFSharpFunc<VersionInfo.Version, string>((VersionInfo.Version rn) => rn.Name),
                        SeqModule.Map(FuncConvert.ToFSharpFunc<XmlNode, VersionInfo.Version>((XmlNode rn) => new VersionInfo.Version(XmlUtil.GetAttr(rn, "name"), "0", false, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt"))),
                            SeqModule.Cast<XmlNode>(vers)))));

            //if we're going to do anything (we may get an empty reset file, then finish the whole thing should be a no-op.
            if (resetList.Length > 0)
            {
                //we want to keep all versions that don't already exist then union it with the reset list so we're guaranteed to not get dupes.
                var appendVersions = ListModule.Append(resetList, currentVersions);

                //actually do the saving of the newVers merged with the old
                VersionInfo.saveVersions(versionToBeReset, SeqModule.ToList(SeqModule.DistinctBy(FuncConvert.ToFSharpFunc<VersionInfo.Version, string>((VersionInfo.Version v) => v.Name), appendVersions)));
            }

        }
        
        [JobFactory("changeTimeZone", JobQueue.Standard)]
        [JobFactorySummary("Change TimeZone and send notification", "Changes TimeZone and sends notification of TimeZone change. Restart the processes managed by the I2 Service.")]
        public static void changeTimeZone(JobContext context, [JobFuncParameter("New TimeZone value", "", false)] string timeZoneString)
        {
            if (TimeZoneControl.SetTimeZone(timeZoneString))
            {
                JobCommon.logInfo<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("TimeZone has been successfully changed to %s.")).Invoke(timeZoneString);

                // Notify the ProcessMonitor service if this manual change of timezone happens after the STB configuration.
                if (!File.Exists(SELREFEN.I2.Util.Config.ProvisioningFlagPath))
                {
                    // If it's after the STB configuration, send the notification 
                    string processMonitorUri = SELREFEN.I2.Util.Config.ProcessMonitorUri;
                    // A fresh channel is created for every call over a default NetTcpBinding; the
                    // URI comes from configuration and must be a valid absolute URI or the Uri
                    // constructor throws.
                    var client = ChannelFactory<SELREFEN.ProcessMonitor.II2Process>.CreateChannel(new NetTcpBinding(), new EndpointAddress(new Uri(processMonitorUri)));
                    // This runs only when the time zone change succeeded and the provisioning flag
                    // file is absent; while that flag exists no notification is sent.
                    client.SendRefreshCachedCultureInfo();
                }
            }
        }
        
    }
}
