/*
 * Job methods that the job factory finds by their JobFactory attributes; all run on the standard
 * queue and require a trusted client. stageStarBundle moves an incoming zip into the staging
 * folder and queues applyStarBundle() to apply whatever is staged. bootstrapStarBundle and
 * bootstrapStarFlags build a MachineConfig or StarFlags object and hand a serializer to
 * bootstrapFile. bootstrapFile writes the object into the sandbox under staging, then installs it
 * under the managed root, running StarBundleManager's pre hooks before the move and its post hooks
 * after it. restartI2Service asks the I2 service over net.tcp to restart its processes.
 */
using System;
using System.IO;
using System.ServiceModel;
using Microsoft.FSharp.Core;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.SE.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// The jobs the provisioning client asks for: stageStarBundle with each bundle it receives,
    /// bootstrapStarBundle and bootstrapStarFlags before it asks for the bundles of a headend or
    /// a universe, restartI2Service once the machine has changed.
    /// </summary>
    public static partial class StarBundleJobs
    {
        [JobFactory("stageStarBundle", JobQueue.Standard)]
        [JobFactorySummary("Stage StarBundle", "Moves a StarBundle to the staging folder and applies the pending StarBundles", JobCategory.StarBundles)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void stageStarBundle(JobContext context, [JobFuncParameter("StarBundle file.", "")] string file)
        {
            // Only the file name is kept, so a staged bundle of the same name is replaced.
            var staged = Path.Combine(Config.StarBundleStaging, Path.GetFileName(file));
            JobCommon.createDir.Invoke(Config.StarBundleStaging);
            // The cache entry for the old staged file is dropped first, so the next ZipCache.Get
            // on this path opens the new file.
            StarBundleManager.ZipCache.Remove(staged);
            JobCommon.deleteFile(staged);
            File.Move(file, staged);
            JobCommon.logInfo<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("staged StarBundle %s")).Invoke(staged);
            // Applying is not done here; it is left to an applyStarBundle job queued on the
            // processor that runs this job.
            context.Processor.EnqueueJob("applyStarBundle()");
        }

        /// <summary>
        /// Puts a file that the machine makes itself in its place under the managed root, with
        /// the hooks that a bundle's file of that name gets.
        /// </summary>
        internal static void bootstrapFile(JobContext context, string relativeDest, Action<string> write)
        {
            // The same Sandbox folder under staging that Util.cleanUpSandbox deletes.
            var sandbox = Path.Combine(Config.StarBundleStaging, "Sandbox");
            JobCommon.createDir.Invoke(sandbox);
            // Named by the last path part only: Config/MachineConfig.xml is written to
            // Sandbox/MachineConfig.xml.
            var sandboxFileName = Path.Combine(sandbox, Path.GetFileName(relativeDest));
            write(sandboxFileName);
            var dstFileName = Path.Combine(Util.getDestinationRoot("Managed"), relativeDest);
            // Computed before the move, while the old destination file is still in place. It is
            // true when there is no destination yet or its content differs; both hook runs receive
            // it.
            var filesDifferent = !File.Exists(dstFileName) || !SETools.CompareFiles(dstFileName, sandboxFileName);
            // An Update action with no zip entry and empty flags and md5. Its version is the
            // current local time in sortable "s" format, and its size and sandbox name come from
            // the file just written.
            var fa = new StarBundleInfo.FileAction(StarBundleInfo.ActionType.Update, null, relativeDest, "", "", DateTime.Now.ToString("s"), new FileInfo(sandboxFileName).Length, sandboxFileName);
            // Pre hooks run while the old destination file is still in place; post hooks run after
            // the new file has replaced it.
            StarBundleManager.runHooks<bool, WorkRequest>(fa, filesDifferent, context, StarBundleProcessors.HookType.Pre).Invoke(StarBundleManager.preProcessors);
            Util.moveFileToDestination(sandboxFileName, dstFileName);
            StarBundleManager.runHooks<bool, WorkRequest>(fa, filesDifferent, context, StarBundleProcessors.HookType.Post).Invoke(StarBundleManager.postProcessors);
        }

        [JobFactory("bootstrapStarBundle", JobQueue.Standard)]
        [JobFactorySummary("Bootstrap StarBundle", "Sets the headend id of this machine (Config/MachineConfig.xml)", JobCategory.StarBundles)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void bootstrapStarBundle(JobContext context, [JobFuncParameter("Headend id.", "")] string headendId)
        {
            // Only HeadendId is set; every other MachineConfig property keeps the value a new
            // object has, and the whole file is rewritten.
            var machineConfig = new MachineConfig();
            machineConfig.HeadendId = headendId;
            bootstrapFile(context, "Config/MachineConfig.xml", file => SETools.SerializeObject(machineConfig, file));
        }

        [JobFactory("bootstrapStarFlags", JobQueue.Standard)]
        [JobFactorySummary("Bootstrap StarFlags", "Adds a flag (e.g. the universe) to the star flags of this machine (Config/StarFlags.xml)", JobCategory.StarBundles)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void bootstrapStarFlags(JobContext context, [JobFuncParameter("Star flag.", "")] string flag)
        {
            var starFlags = new StarFlags();
            // Starts from the flags the machine already has, so bootstrapping adds to them. An
            // exact match already in the list is not added twice.
            starFlags.Flags.AddRange(new MachineConfigManager().GetFlags());
            if (!starFlags.Flags.Contains(flag))
            {
                starFlags.Flags.Add(flag);
            }
            bootstrapFile(context, "Config/StarFlags.xml", file => SETools.SerializeObject(starFlags, file));
        }

        [JobFactory("restartI2Service", JobQueue.Standard)]
        [JobFactorySummary("Restart I2 Service", "Restarts the processes managed by the I2 Service", JobCategory.StarBundles)]
        [JobFactorySecurity(JobSecurityLevel.TrustedClient)]
        public static void restartI2Service(JobContext context)
        {
            // A new WCF channel factory on each call, with a default NetTcpBinding, pointed at the
            // configured remoting URI.
            var factory = new ChannelFactory<II2Service>(new NetTcpBinding(), new EndpointAddress(Config.I2Service.RemotingUri));
            try
            {
                factory.CreateChannel().RestartProcesses();
                // On success the factory is closed gracefully. On any failure it is aborted
                // instead, because Close on a faulted communication object throws; the exception
                // is then rethrown so the job fails.
                factory.Close();
            }
            catch (Exception)
            {
                factory.Abort();
                throw;
            }
        }
    }
}
