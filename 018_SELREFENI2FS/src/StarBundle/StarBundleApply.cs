/*
 * Applies one staged bundle. processBundle gets the archive through ZipCache, passes the
 * manifest's actions to applyActions, saves the resulting versions under the bundle type, and
 * removes the archive from ZipCache in a finally block. applyAddUpdateOrDeleteAction skips an
 * action whose version is already on disk and otherwise sends it to applyDelete or
 * applyAddOrUpdate. logHookEnd counts failed hooks in a per-thread field; processBundle resets
 * that field before applying and reads it afterwards to decide whether the bundle is done with.
 */
using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.SE.Util.Zip;
using SELREFEN.Util.JobProcessor;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// Applying one staged bundle: its actions, their hooks and its versions.
    /// </summary>
    public static partial class StarBundleManager
    {
        /// <summary>
        /// The hooks that failed on this thread since processBundle started.
        /// </summary>
        [ThreadStatic]
        private static int hookFailures;

        internal static string extractEntryToSandbox(StarBundleInfo.Manifest manifest, string zipEntryName, ZipUtility zipUtil)
        {
            // The sandbox path comes from the manifest and entry name; the entry is extracted
            // there and the path is returned to the caller.
            var sandboxFileName = getExtractedTempFileName(manifest, zipEntryName);
            zipUtil.Extract(zipEntryName, sandboxFileName);
            return sandboxFileName;
        }

        internal static void enqueue(JobContext context, WorkRequest wr, StarBundleInfo.FileAction fa)
        {
            // The request is logged with the destination of the file whose hook produced it, then
            // queued on this job's processor.
            FSharpFunc<string, string>.InvokeFast(JobCommon.logInfo<FSharpFunc<string, FSharpFunc<string, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, Unit, string, Unit, Tuple<string, string>>("StarBundle hook on %s queues %s")), fa.RelativeDest, wr.ToString());
            context.Processor.Enqueue(wr);
        }

        internal static void logHookStart(StarBundleInfo.FileAction fa, string name, StarBundleProcessors.HookType hookType)
        {
            FSharpFunc<StarBundleProcessors.HookType, string>.InvokeFast(JobCommon.logDebug<FSharpFunc<StarBundleProcessors.HookType, FSharpFunc<string, FSharpFunc<string, Unit>>>>(new PrintfFormat<FSharpFunc<StarBundleProcessors.HookType, FSharpFunc<string, FSharpFunc<string, Unit>>>, Unit, string, Unit, Tuple<StarBundleProcessors.HookType, string, string>>("running %A StarBundle hook %s on %s")), hookType, name, fa.RelativeDest);
        }

        /// <summary>
        /// The end of a pre-processing hook goes to the back channel as an event.
        /// </summary>
        internal static void logHookEnd(StarBundleInfo.FileAction fa, string name, bool succeeded, StarBundleProcessors.HookType hookType)
        {
            FSharpFunc<StarBundleProcessors.HookType, string>.InvokeFast(JobCommon.logInfo<FSharpFunc<StarBundleProcessors.HookType, FSharpFunc<string, FSharpFunc<string, FSharpFunc<bool, Unit>>>>>(new PrintfFormat<FSharpFunc<StarBundleProcessors.HookType, FSharpFunc<string, FSharpFunc<string, FSharpFunc<bool, Unit>>>>, Unit, string, Unit, Tuple<StarBundleProcessors.HookType, string, string, bool>>("%A StarBundle hook %s on %s succeeded: %b")), hookType, name, fa.RelativeDest, succeeded);
            // Only pre hooks raise a back-channel event; the ends of post hooks are only logged.
            if (hookType == StarBundleProcessors.HookType.Pre)
            {
                EventLogger.LogEvent(new StarBundlePreProcessEndEvent(fa.RelativeDest, name, fa.DateLastModified, succeeded));
            }
            if (!succeeded)
            {
                // The count is read by processBundle on this thread; a hook ending on another
                // thread counts toward that thread's field.
                hookFailures++;
            }
        }

        /// <summary>
        /// An action whose file already has this version or a later one on disk is skipped.
        /// </summary>
        internal static Tuple<bool, FSharpOption<VersionInfo.Version>> applyAddUpdateOrDeleteAction(StarBundleInfo.FileAction fa, FSharpList<VersionInfo.Version> versOnDisk, StarBundleInfo.Manifest manifest, JobContext context, ZipUtility zipUtil)
        {
            // This finds the first on-disk version whose name equals the destination path exactly,
            // case included.
            var onDisk = ListModule.TryFind(FSharpFunc<VersionInfo.Version, bool>.FromConverter(v => string.Equals(v.Name, fa.RelativeDest)), versOnDisk);
            // Versions compare as ordinal strings, and an equal one counts as applied, so
            // rerunning the same bundle skips the action. Skipping reports success with no new
            // version to record.
            if (onDisk != null && string.CompareOrdinal(onDisk.Value.VersionNum, fa.DateLastModified) >= 0)
            {
                FSharpFunc<string, string>.InvokeFast(JobCommon.logInfo<FSharpFunc<string, FSharpFunc<string, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, Unit, string, Unit, Tuple<string, string>>("%s version %s is applied already")), fa.RelativeDest, onDisk.Value.VersionNum);
                return new Tuple<bool, FSharpOption<VersionInfo.Version>>(true, null);
            }
            // Only a Delete goes to applyDelete; every other tag is handled as an add or update.
            if (fa.Tag == StarBundleInfo.ActionType.Delete)
            {
                return applyDelete(fa, manifest, versOnDisk, context);
            }
            return applyAddOrUpdate(fa, manifest, versOnDisk, context, zipUtil);
        }

        /// <summary>
        /// Applies the bundle's actions and records the versions. True when the bundle is done
        /// with: every action succeeded and no hook failed, or hooks failed and
        /// Config.DeleteStarBundleOnHookFailure says to delete such a bundle all the same.
        /// </summary>
        public static bool processBundle(JobContext context, StarBundleInfo.BundleInfo sbi)
        {
            var manifest = sbi.manifest;
            FSharpFunc<string, string>.InvokeFast(JobCommon.logInfo<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, Unit>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, Unit>>>, Unit, string, Unit, Tuple<string, string, string>>("applying StarBundle %s (%s version %s)")), sbi.path, manifest.BundleType.ToString(), manifest.Version);
            // The field is reset first because it is per thread and lasts between calls. Without
            // this, a reused thread would carry failures from an earlier bundle.
            hookFailures = 0;
            try
            {
                // If applyActions throws, the exception passes out after the finally block runs,
                // and no versions are saved.
                var result = applyActions(manifest.Actions, manifest, context, ZipCache.Get(sbi.path));
                // Versions are saved before the hook count is checked, so they are recorded even
                // when processBundle then returns false.
                VersionInfo.saveVersions(manifest.BundleType.ToString(), result.Item1);
                if (hookFailures > 0)
                {
                    FSharpFunc<string, int>.InvokeFast(JobCommon.logWarning<FSharpFunc<string, FSharpFunc<int, FSharpFunc<bool, Unit>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<int, FSharpFunc<bool, Unit>>>, Unit, string, Unit, Tuple<string, int, bool>>("StarBundle %s: %d hooks failed; DeleteStarBundleOnHookFailure is %b")), sbi.path, hookFailures, Config.DeleteStarBundleOnHookFailure);
                    // When result.Item2 is false, the answer is false whatever the setting.
                    // Example: all actions succeed, two hooks failed and
                    // DeleteStarBundleOnHookFailure is false, so the result is false.
                    return result.Item2 && Config.DeleteStarBundleOnHookFailure;
                }
                return result.Item2;
            }
            finally
            {
                ZipCache.Remove(sbi.path);
            }
        }
    }
}
