/*
 * Applies the file actions of a StarBundle manifest to a destination tree, records per-file
 * versions, and validates the version file. For an add or update, the zip entry is extracted to a
 * staging sandbox, compared with the current destination file, and moved into place. For a delete,
 * the file is removed along with its empty parent directory. In both cases, pre and post hooks
 * run; a hook is chosen when its regex matches the entry's relative destination, and the work
 * requests it returns are enqueued on the job context. Destination and sandbox paths are both
 * checked so they cannot resolve outside their roots. applyActions runs every action, merges the
 * version records of the successful ones into the on-disk version list, and reports whether all of
 * them succeeded. The remaining functions expose version lists as XML and check, back up or
 * restore the version file.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text.RegularExpressions;

using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

using SELREFEN.I2.FS;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.Zip;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;

using StarBundleInfo = SELREFEN.I2.FS.StarBundleInfo;

namespace SELREFEN.I2.FS.StarBundle
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class StarBundleManager
    {
        /// <summary>
        /// Keyed cache of zip readers; the factory builds a new ZipUtility from the cache key
        /// whenever no entry exists for that key.
        /// </summary>
        private static readonly FileObjectCache<ZipUtility> zipCacheValue = new FileObjectCache<ZipUtility>(key => new ZipUtility(key));

        /// <summary>
        /// Curried function (onDisk, applied) that folds over the applied list, starting from
        /// onDisk, and removes every entry whose Name equals the applied entry's Name (ordinal,
        /// case-sensitive). Example: onDisk [a.dll v1, b.dll v1] with applied [b.dll v2] yields
        /// [a.dll v1]. The caller appends the applied list afterwards, so each name ends up with a
        /// single record.
        /// </summary>
        private static readonly FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>> filterVersionsValue =
            FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>>.FromConverter(state =>
                FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>.FromConverter(list =>
                    ListModule.Fold<VersionInfo.Version, FSharpList<VersionInfo.Version>>(
                        FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>>.FromConverter(acc =>
                            FSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>.FromConverter(uv =>
                                ListModule.Filter<VersionInfo.Version>(FSharpFunc<VersionInfo.Version, bool>.FromConverter(v => !string.Equals(v.Name, uv.Name)), acc))),
                        state,
                        list)));

        [CompilationMapping(SourceConstructFlags.Value)]
        public static FileObjectCache<ZipUtility> zipCache
        {
            // Shared cache instance handed to callers that open bundle zips.
            get
            {
                return ZipCache;
            }
        }

        [CompilationMapping(SourceConstructFlags.Value)]
        public static LockedCounter.Counter filesCounter
        {
            // Counter that applyAddOrUpdate feeds with each moved file's size in bytes.
            get
            {
                return FilesCounter;
            }
        }

        [CompilationMapping(SourceConstructFlags.Value)]
        public static LockedCounter.Counter thruputCounter
        {
            // Counter that applyAddOrUpdate feeds with each file's transfer rate, computed only
            // when the timed section took more than zero milliseconds.
            get
            {
                return ThroughputCounter;
            }
        }

        /// <summary>
        /// Maps a bundle-relative destination onto the bundle type's destination root and rejects
        /// any path that could land elsewhere; the result is the combined path, not a normalized
        /// full path.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1 })]
        internal static string getDestinationFileName(SELREFEN.I2.FS.StarBundleInfo.Manifest bundleInfo, string dest)
        {
            // A rooted dest would make Path.Combine discard the root entirely, so it is rejected
            // before combining.
            if (Path.IsPathRooted(dest))
            {
                var format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("Dest path '%s' in bundle '%s-%s' is already rooted"));
                throw new Exception(FSharpFunc<string, string>.InvokeFast<string, string>(format, dest, bundleInfo.BundleType.ToString(), bundleInfo.Version));
            }
            else
            {
                // The root depends only on the bundle type, so all bundles of one type share a
                // single destination tree.
                var destRoot = SELREFEN.I2.FS.StarBundle.Util.getDestinationRoot(bundleInfo.BundleType.ToString());
                var destFileName = Path.Combine(destRoot, dest);
                // Catches relative escapes such as "..\..\Windows\x.dll", which combine without
                // error but resolve outside destRoot once normalized.
                if (!isPathUnderRoot(destRoot, destFileName))
                {
                    throw new Exception(string.Format("Dest path '{0}' in bundle '{1}-{2}' is outside the destination root", dest, bundleInfo.BundleType.ToString(), bundleInfo.Version));
                }
                return destFileName;
            }
        }

        /// <summary>
        /// Returns true only when path, after full normalization, lies strictly below root. A path
        /// that resolves to the root itself is rejected, because the root gains a trailing
        /// separator and the path does not.
        /// </summary>
        private static bool isPathUnderRoot(string root, string path)
        {
            // A null or empty root is treated as the current working directory.
            var fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            // The trailing separator stops sibling folders from matching by prefix: with root
            // "C:\data", the path "C:\database\f" would otherwise pass.
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullRoot += Path.DirectorySeparatorChar;
            }
            // GetFullPath collapses "." and ".." segments, so the prefix test sees where the path
            // really points.
            var fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so "C:\Data\" and "c:\data\x" count as a match.
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the temporary extraction path for a zip entry under StarBundleStaging\Sandbox,
        /// creating that directory first.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1 })]
        internal static string getExtractedTempFileName(SELREFEN.I2.FS.StarBundleInfo.Manifest bundleInfo, string src)
        {
            // The sandbox sits inside the staging area, so every bundle's extracted files share
            // one directory.
            var sandbox = Path.Combine(SELREFEN.I2.Util.Config.StarBundleStaging, "Sandbox");
            JobCommon.createDir.Invoke(sandbox);

            // The bundle name without its extension is joined directly to src with no separator.
            // Example: "Core.zip" with src "\bin\a.dll" gives Sandbox\Core\bin\a.dll, while src
            // "a.dll" would give Sandbox\Corea.dll.
            var sandboxFileName = Path.Combine(sandbox, Path.GetFileNameWithoutExtension(bundleInfo.BundleFileName) + src);
            // This uses the same containment rule as destinations, so an entry name containing
            // ".." cannot write outside the sandbox.
            if (!isPathUnderRoot(sandbox, sandboxFileName))
            {
                throw new Exception(string.Format("Entry '{0}' in bundle '{1}' is outside the sandbox", src, bundleInfo.BundleFileName));
            }
            return sandboxFileName;
        }

        /// <summary>
        /// Hook table consulted before a file is moved or deleted. Each tuple holds a regex matched
        /// against the relative destination, a name used in logs, and a function from (action,
        /// files-differ flag) to the work requests to enqueue.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpList<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<bool, FSharpList<WorkRequest>>>>> preProcessors
        {
            get
            {
                return PreProcessors;
            }
        }
        /// <summary>
        /// Hook table with the same tuple layout, consulted after the file has been moved or
        /// deleted.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpList<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<bool, FSharpList<WorkRequest>>>>> postProcessors
        {
            get
            {
                return PostProcessors;
            }
        }
        /// <summary>
        /// Runs one hook and enqueues each work request it returns, in list order. The start and
        /// end of the hook are always logged, and the end log carries the success flag.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1, 1, 1, 1, 1 })]
        internal static void runHook<a, b>(string name, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>> hook, SELREFEN.I2.FS.StarBundleInfo.FileAction fa, a isDiff, JobContext context, StarBundleProcessors.HookType hookType)
            where b : WorkRequest
        {
            logHookStart(fa, name, hookType);

            bool succeeded;
            // Exceptions stay inside this method, so a failing hook does not stop the file
            // operation or the other hooks. Requests enqueued before the failure remain queued.
            try
            {
                FSharpList<b> reqList = FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, a>.InvokeFast<FSharpList<b>>(hook, fa, isDiff);
                ListModule.Iterate<b>(FSharpFunc<b, Unit>.FromConverter(wr =>
                {
                    // Each request is enqueued with the action attached, so the queued work stays
                    // linked to the file that produced it.
                    enqueue(context, wr, fa);
                    return null;
                }), reqList);
                succeeded = true;
            }
            catch (Exception exception)
            {
                // Only the hook name and destination are logged here; runHook returns normally
                // after this.
                FSharpFunc<string, string>.InvokeFast<Exception, Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<string, FSharpFunc<Exception, Unit>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<Exception, Unit>>>, Unit, string, Unit, Tuple<string, string, Exception>>("Exception occured while running StarBundle hook %s on %s: %A")), name, fa.RelativeDest, exception);
                succeeded = false;
            }
            // This runs after both the success and the failure branch, so every start log has a
            // matching end log.
            logHookEnd(fa, name, succeeded, hookType);
        }
        /// <summary>
        /// Partially applies the action, flag, context and hook type, and returns a function that
        /// takes a hook table. Calling that function filters the table by pattern, then runs the
        /// matching hooks in table order.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        internal static FSharpFunc<FSharpList<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>>, Unit> runHooks<a, b>(SELREFEN.I2.FS.StarBundleInfo.FileAction fa, a isDiff, JobContext context, StarBundleProcessors.HookType hookType) where b : WorkRequest
        {
            FSharpFunc<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>, bool> predicate = FSharpFunc<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>, bool>.FromConverter(tuple =>
            {
                string filePattern = tuple.Item1;
                // A new Regex is built for each tuple on each call. Match searches anywhere in the
                // string, so the pattern "\.config" matches "web\app.config.bak" unless it is
                // anchored with "$".
                return new Regex(filePattern, RegexOptions.IgnoreCase).Match(fa.RelativeDest).Success;
            });
            FSharpFunc<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>, Unit> action = FSharpFunc<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>, Unit>.FromConverter(tupledArg =>
            {
                string name = tupledArg.Item2;
                FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>> hook = tupledArg.Item3;
                runHook<a, b>(name, hook, fa, isDiff, context, hookType);
                return null;
            });
            // The filter is eager, so the matching hooks are selected before any of them runs.
            return FSharpFunc<FSharpList<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>>, Unit>.FromConverter(list =>
            {
                ListModule.Iterate<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>>(action, ListModule.Filter<Tuple<string, string, FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, FSharpFunc<a, FSharpList<b>>>>>(predicate, list));
                return null;
            });
        }

        /// <summary>
        /// Applies one add or update action. It returns (true, Some version) on success, and
        /// (false, None) if any step throws, including path checks, extraction, the move, or the
        /// rate arithmetic.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1, 1, 1, 1 })]
        internal static Tuple<bool, FSharpOption<VersionInfo.Version>> applyAddOrUpdate<a>(SELREFEN.I2.FS.StarBundleInfo.FileAction fa, StarBundleInfo.Manifest manifest, a versOnDisk, JobContext context, ZipUtility zipUtil)
        {
            try
            {
                JobCommon.logDebug<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("doing the add/update action on %s")).Invoke(fa.RelativeDest);

                var dstFileName = getDestinationFileName(manifest, fa.RelativeDest);
                // The entry is extracted before the destination is touched, so a failed extraction
                // leaves the existing file in place and no hooks run.
                var sandboxFileName = extractEntryToSandbox(manifest, fa.ZipEntryName, zipUtil);
                // This flag is true when there is no current file or the contents differ. Hooks
                // receive it, so they can skip work when an update leaves the bytes unchanged.
                var filesDifferent = !File.Exists(dstFileName) || !SETools.CompareFiles(dstFileName, sandboxFileName);
                // make a new action to that we have the right sandboxFileName
                var fa2 = new SELREFEN.I2.FS.StarBundleInfo.FileAction(fa.Tag, fa.ZipEntryName, fa.RelativeDest, fa.Flags, fa.Md5Hash, fa.DateLastModified, fa.Size, sandboxFileName);

                // This size is read from the sandbox copy, because the destination does not yet
                // hold the new content.
                var filelength = new FileInfo(sandboxFileName).Length;
                JobCommon.logDebug<FSharpFunc<long, Unit>>(new PrintfFormat<FSharpFunc<long, Unit>, Unit, string, Unit, long>("file size (bytes) %d")).Invoke(filelength);

                // This is the same size read a second time, and it serves as the numerator of the
                // rate calculation.
                var thruputLength = new FileInfo(sandboxFileName).Length;

                // The timed span covers pre hooks, the move and post hooks, so the rate includes
                // hook time as well as file I/O. Hook failures are absorbed, but a failed move
                // escapes to the outer catch, and then post hooks do not run.
                var alltime = JobCommon.time<Unit>(FSharpFunc<Unit, Unit>.FromConverter(unit =>
                {
                    // do any pre-processing
                    runHooks<bool, WorkRequest>(fa2, filesDifferent, context, StarBundleProcessors.HookType.Pre).Invoke(preProcessors);

                    // move the files
                    Util.moveFileToDestination(sandboxFileName, dstFileName);

                    // do any post-processing
                    return runHooks<bool, WorkRequest>(fa2, filesDifferent, context, StarBundleProcessors.HookType.Post).Invoke(postProcessors);
                }));

                var executionTime = alltime.Item2;
                // Skipping a zero-millisecond timing avoids a decimal division by zero below,
                // which would throw and mark an otherwise successful action as failed.
                if (executionTime.TotalMilliseconds > 0)
                {
                    // The rate is bytes per millisecond divided by 1000. Example: 2,000,000 bytes
                    // in 500 ms gives 4000 / 1000 = 4.00.
                    var filerate = (double)thruputLength / executionTime.TotalMilliseconds / (1000.0 * 1.0);
                    JobCommon.logDebug<FSharpFunc<double, Unit>>(new PrintfFormat<FSharpFunc<double, Unit>, Unit, string, Unit, double>("file move rate (bps) %8.2f")).Invoke(filerate);
                    SELREFEN.I2.FS.StarBundle.StarBundleManager.filesCounter.Add(Convert.ToDecimal(filelength));
                    SELREFEN.I2.FS.StarBundle.StarBundleManager.thruputCounter.Add(Convert.ToDecimal(thruputLength) / Convert.ToDecimal(executionTime.TotalMilliseconds) / 1000.0m);
                }

                // The version record is built from fa2, so it reflects the sandbox-based action;
                // false marks the file as not deleted.
                return new Tuple<bool, FSharpOption<VersionInfo.Version>>(true, FSharpOption<VersionInfo.Version>.Some(VersionInfo.updateVersion(fa2, false)));
            }
            catch (Exception exception)
            {
                FSharpFunc<string, Exception>.InvokeFast<Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("Exception occured while executing add/update action on %s: %A")), fa.RelativeDest, exception);
                // A null option is F#'s None, so applyActions treats this action as failed and
                // keeps the old on-disk record for it.
                return new Tuple<bool, FSharpOption<VersionInfo.Version>>(false, null);
            }
        }

        /// <summary>
        /// Applies one delete action. Hooks receive the original action and a files-differ flag of
        /// true, because a removal always changes the destination.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        internal static Tuple<bool, FSharpOption<VersionInfo.Version>> applyDelete<a>(SELREFEN.I2.FS.StarBundleInfo.FileAction fa, StarBundleInfo.Manifest manifest, a versions, JobContext context)
        {
            try
            {
                JobCommon.logDebug<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("doing the delete action on %s")).Invoke(fa.RelativeDest);
                // Destination validation runs before any hook, so a bad path fails the action
                // without running pre hooks.
                var dstFileName = getDestinationFileName(manifest, fa.RelativeDest);

                // do any "pre" hooks
                runHooks<bool, WorkRequest>(fa, true, context, StarBundleProcessors.HookType.Pre).Invoke(preProcessors);

                // delete the file
                if (File.Exists(dstFileName))
                {
                    // A missing file is not an error, so repeating a delete still succeeds and
                    // still records the deleted version.
                    File.Delete(dstFileName);
                }

                // check to see if the parent directory is empty and delete if so
                SELREFEN.I2.FS.StarBundle.Util.deleteEmptyDirForFile(dstFileName);

                // do any post-processing
                runHooks<bool, WorkRequest>(fa, true, context, StarBundleProcessors.HookType.Post).Invoke(postProcessors);

                // true marks the recorded version as deleted, so the name stays in the version
                // list instead of vanishing.
                return new Tuple<bool, FSharpOption<VersionInfo.Version>>(true, FSharpOption<VersionInfo.Version>.Some(VersionInfo.updateVersion(fa, true)));
            }
            catch (Exception exception)
            {
                FSharpFunc<string, Exception>.InvokeFast<Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("Exception occured while executing add/update action on %s: %A")), fa.RelativeDest, exception);
                return new Tuple<bool, FSharpOption<VersionInfo.Version>>(false, null);
            }
        }

        /// <summary>
        /// Exposes the name-based filter so applyActions can call it in curried form.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        internal static FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>> filterVersions
        {
            get
            {
                return filterVersionsValue;
            }
        }

        /// <summary>
        /// Applies every action in order and returns the merged version list plus a flag that is
        /// true only when no action failed. Failed actions do not stop later ones.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1, 1, 1 })]
        internal static Tuple<FSharpList<VersionInfo.Version>, bool> applyActions(FSharpList<SELREFEN.I2.FS.StarBundleInfo.FileAction> actions, StarBundleInfo.Manifest manifest, JobContext context, ZipUtility zipUtil)
        {
            // The snapshot is read once, before any action runs, and all actions of this call
            // share it.
            var versOnDisk = VersionInfo.getAllVersionsOnDisk(manifest.BundleType.ToString());

            // Map is eager, so every file operation runs here. The results are then split by their
            // success flag.
            var partitionedVersions = ListModule.Partition<Tuple<bool, FSharpOption<VersionInfo.Version>>>(
                FSharpFunc<Tuple<bool, FSharpOption<VersionInfo.Version>>, bool>.FromConverter(tuple => tuple.Item1),
                ListModule.Map<SELREFEN.I2.FS.StarBundleInfo.FileAction, Tuple<bool, FSharpOption<VersionInfo.Version>>>(
                    FSharpFunc<SELREFEN.I2.FS.StarBundleInfo.FileAction, Tuple<bool, FSharpOption<VersionInfo.Version>>>.FromConverter(fa => applyAddUpdateOrDeleteAction(fa, versOnDisk, manifest, context, zipUtil)),
                    actions));

            var successfulActions = ListModule.Map<Tuple<bool, FSharpOption<VersionInfo.Version>>, FSharpOption<VersionInfo.Version>>(FSharpFunc<Tuple<bool, FSharpOption<VersionInfo.Version>>, FSharpOption<VersionInfo.Version>>.FromConverter(tuple => tuple.Item2), partitionedVersions.Item1);

            var failedActions = ListModule.Map<Tuple<bool, FSharpOption<VersionInfo.Version>>, FSharpOption<VersionInfo.Version>>(FSharpFunc<Tuple<bool, FSharpOption<VersionInfo.Version>>, FSharpOption<VersionInfo.Version>>.FromConverter(tuple => tuple.Item2), partitionedVersions.Item2);

            // Choose unwraps the Some values; successful results always carry Some, so none are
            // lost.
            var successfullyAppliedActions = ListModule.Choose<FSharpOption<VersionInfo.Version>, VersionInfo.Version>(FSharpFunc<FSharpOption<VersionInfo.Version>, FSharpOption<VersionInfo.Version>>.FromConverter(x => x), successfulActions);

            // An empty action list counts as success.
            var actionsSucceeded = failedActions.Length == 0;

            // Removes the on-disk records whose names were just applied, leaving the records of
            // failed or untouched files unchanged.
            var filteredVersions = FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>.InvokeFast<FSharpList<VersionInfo.Version>>(filterVersions, versOnDisk, successfullyAppliedActions);

            // Fresh records are appended at the end. Example: on disk [a v1, b v1], a succeeds as
            // v2, b fails, giving ([b v1, a v2], false).
            return new Tuple<FSharpList<VersionInfo.Version>, bool>(Operators.op_Append<VersionInfo.Version>(filteredVersions, successfullyAppliedActions), actionsSucceeded);
        }

        /// <summary>
        /// Returns staged bundle file names with their extensions stripped, for example
        /// "Core-1.2.zip" becomes "Core-1.2".
        /// </summary>
        public static FSharpList<string> listPendingStarBundles()
        {
            return ListModule.Map<string, string>(FSharpFunc<string, string>.FromConverter(fileName => Path.GetFileNameWithoutExtension(fileName)), Util.getStagedBundles());
        }

        /// <summary>
        /// Builds a standalone XML document for one bundle type, with one FileVersion element per
        /// on-disk version record.
        /// </summary>
        public static System.Xml.XmlDocument listFileVersions(string bundleType)
        {
            var doc1 = new System.Xml.XmlDocument();
            // The root name is the bundle type followed by "Versions", for example "Config" gives
            // <ConfigVersions>. An empty version list still yields this root with no children.
            System.Xml.XmlNode root = doc1.AppendChild(doc1.CreateElement(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("%sVersions")).Invoke(bundleType)));

            var action = FSharpFunc<VersionInfo.Version, Unit>.FromConverter(vi =>
            {
                System.Xml.XmlElement fv = doc1.CreateElement("FileVersion");
                XmlProcessor.appendAttribute(fv, "name", vi.Name);
                XmlProcessor.appendAttribute(fv, "version", vi.VersionNum);
                // bool.ToString writes "True" or "False" here.
                XmlProcessor.appendAttribute(fv, "deleted", vi.Deleted.ToString());
                XmlProcessor.appendAttribute(fv, "appliedDate", vi.AppliedDate);
                root.AppendChild(fv);
                return null;
            });

            ListModule.Iterate(action, VersionInfo.getAllVersionsOnDisk(bundleType));

            return doc1;
        }

        /// <summary>
        /// Appends the version list of one bundle type under doc's existing root element. The
        /// result is Choice1Of2 "" on success, or Choice2Of2 with the exception message on failure.
        /// </summary>
        [CompilationArgumentCounts(new[] { 1, 1 })]
        internal static FSharpChoice<string, string> getVersions(System.Xml.XmlDocument doc, string vType)
        {
            try
            {
                var doc2 = listFileVersions(vType);
                var root = doc2.DocumentElement;

                // The F# generic equality check treats a missing root as null, and no import is
                // attempted in that case.
                if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<System.Xml.XmlElement>(root, null))
                {
                    // Nodes cannot move between XmlDocument instances, so the subtree is
                    // deep-copied into doc. If doc has no document element, the append throws and
                    // the catch below returns the message.
                    System.Xml.XmlNode imported = doc.ImportNode(doc2.DocumentElement, true);
                    doc.DocumentElement.AppendChild(imported);
                }

                return FSharpChoice<string, string>.NewChoice1Of2("");
            }
            catch (Exception exception)
            {
                JobCommon.logError<FSharpFunc<Exception, Unit>>(new PrintfFormat<FSharpFunc<Exception, Unit>, Unit, string, Unit, Exception>("Exception occured while executing GetStarBundleVersionsJob: %A")).Invoke(exception);
                return FSharpChoice<string, string>.NewChoice2Of2(exception.Message);
            }
        }

        /// <summary>
        /// Checks that a version file parses as XML. A missing file only logs a warning, while a
        /// file that fails to load for any reason is deleted.
        /// </summary>
        internal static void checkFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    JobCommon.logWarning<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("StarBundle Version file does not exist: %s")).Invoke(file);
                }
                else
                {
                    var doc = new System.Xml.XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities
                    // referenced by the file.
                    doc.XmlResolver = null;
                    doc.Load(file);
                    JobCommon.logInfo<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Loaded Starbundle version file successfully %s")).Invoke(file);
                }
            }
            catch (System.Xml.XmlException xmlexception)
            {
                FSharpFunc<string, System.Xml.XmlException>.InvokeFast<Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<System.Xml.XmlException, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<System.Xml.XmlException, Unit>>, Unit, string, Unit, Tuple<string, System.Xml.XmlException>>("ERROR LOADING XML FROM STARBUNDLE VERSION FILE : %s, EXCEPTION: %A")), file, xmlexception);
                // A malformed version file is removed rather than left for later loads to fail on.
                JobCommon.deleteFile(file);
            }
            catch (Exception exception)
            {
                FSharpFunc<string, Exception>.InvokeFast<Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("EXCEPTION LOADING STARBUNDLE VERSION FILE %s, %A")), file, exception);
                // Any other load failure, such as an access error, also deletes the file.
                JobCommon.deleteFile(file);
            }
        }

        /// <summary>
        /// Keeps a .backup copy beside the version file. If the file exists, the backup is
        /// refreshed from it; otherwise the file is restored from the backup and then validated.
        /// </summary>
        internal static void checkBackupFile(string file)
        {
            // Example: "versions.xml" pairs with "versions.xml.backup".
            var backupFile = file + ".backup";

            if (File.Exists(file))
            {
                JobCommon.logInfo<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Save Starbundle version backup file %s")).Invoke(backupFile);
                // The copy runs whenever the file exists, without first checking whether it is
                // valid.
                JobCommon.doFileCopy(file, backupFile);
            }
            else
            {
                JobCommon.logWarning<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Restore StarBundle version file from backup: %s")).Invoke(file);
                // The restored copy is run through checkFile, so a corrupt backup ends with the
                // restored file deleted.
                JobCommon.doFileCopy(backupFile, file);
                checkFile(file);
            }

            // Forces a full garbage collection on every call, whichever branch ran.
            GC.Collect();
        }
    }
}
