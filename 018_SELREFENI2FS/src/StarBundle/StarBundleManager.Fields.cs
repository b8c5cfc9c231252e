/*
 * Declares the shared static state of the bundle manager: a cache of opened archives, two named
 * counters, two ordered tables that match relative file paths to processing hooks, a version-list
 * merge function and a mutable active count. Each processing table entry joins a path pattern and
 * a string label to a curried hook that takes a file action and a flag and yields work requests.
 * The merge function is built from a per-version step declared just above it. All of this is
 * created once, when the type is initialized, and every member of the partial class shares it.
 */
namespace SELREFEN.I2.FS.StarBundle {
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Collections;
  using System;
  using SELREFEN.Util;
  using SELREFEN.SE.Util.Zip;
  using JobProcessor = SELREFEN.Util.JobProcessor;

  static partial class StarBundleManager {
    /// <summary>
    /// One shared cache of opened archives, keyed by file, each built by the OpenZipArchive factory. Every
    /// caller that reads a bundle archive goes through this single static instance.
    /// </summary>
    internal static readonly FileObjectCache<ZipUtility> ZipCache = new FileObjectCache<ZipUtility>(new OpenZipArchive().Invoke, false);
    /// <summary>
    /// Named counter created here. Along with ThroughputCounter, it is one shared static instance
    /// that every user of the class sees.
    /// </summary>
    internal static readonly LockedCounter.Counter FilesCounter = new LockedCounter.Counter("filesCounter");
    /// <summary>
    /// Second named counter. It has its own name string, so it stays separate from FilesCounter.
    /// </summary>
    internal static readonly LockedCounter.Counter ThroughputCounter = new LockedCounter.Counter("throughputCounter");
    /// <summary>
    /// Table read head first: the MachineConfig, MachineProductCfg and StarFlags entries, in that
    /// order. Each tuple holds an anchored regex over a relative path, a label string and the hook.
    /// For example, "Config/MachineProductCfg.xml" matches the second pattern. The separator class
    /// accepts either slash direction, so "Config\MachineProductCfg.xml" matches as well. Because
    /// of ^ and $, a path with a leading folder such as "x/Config/StarFlags.xml" does not match.
    /// </summary>
    internal static readonly Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>> PreProcessors = Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^Config[\\|/]MachineConfig\.xml$", "StarBundleProcessors.McPreProcessing", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new McPreProcessingHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^Config[\\|/]MachineProductCfg\.xml$", "StarBundleProcessors.MpcPreProcessing", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new MpcPreProcessingHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^Config[\\|/]StarFlags\.xml$", "StarBundleProcessors.SfPreProcessing", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new SfPreProcessingHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Empty)));
    /// <summary>
    /// Same tuple shape as PreProcessors, in head-first order: DataViewDescriptors files starting
    /// with "Local", any "Mapping/...Mapping.xml" such as "Mapping/OrderMapping.xml", then
    /// MachineProductCfg. The MachineProductCfg pattern also appears in PreProcessors, so that one
    /// path matches entries in both tables, each with a different hook.
    /// </summary>
    internal static readonly Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>> PostProcessors = Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^DataViewDescriptors[\\|/]Local.*\.xml$", "StarBundleProcessors.DpGenerate", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new DpGenerateHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^Mapping[\\|/].*Mapping\.xml$", "StarBundleProcessors.MoveMappingToDal", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new MoveMappingToDalHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Cons(new System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>(@"^Config[\\|/]MachineProductCfg\.xml$", "StarBundleProcessors.MpcPostProcessing", (Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>)new MpcPostProcessingHook()), Microsoft.FSharp.Collections.FSharpList<System.Tuple<string, string, Microsoft.FSharp.Core.FSharpFunc<StarBundleInfo.FileAction, Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Collections.FSharpList<JobProcessor.WorkRequest>>>>>.Empty)));
    /// <summary>
    /// Curried step that takes a version list and one version and returns a new list. It is
    /// private, so the rest of the class reaches it only through MergeVersionLists.
    /// </summary>
    private static readonly Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Collections.FSharpList<VersionInfo.Version>, Microsoft.FSharp.Core.FSharpFunc<VersionInfo.Version, Microsoft.FSharp.Collections.FSharpList<VersionInfo.Version>>> addVersion = new ReplaceVersion();
    /// <summary>
    /// Combines two version lists into one and is handed addVersion when it is constructed. Static
    /// initializers in one file run in text order, so addVersion must stay declared above this
    /// line. If it moved below, MergeVersions would receive null.
    /// </summary>
    internal static readonly Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Collections.FSharpList<VersionInfo.Version>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Collections.FSharpList<VersionInfo.Version>, Microsoft.FSharp.Collections.FSharpList<VersionInfo.Version>>> MergeVersionLists = new MergeVersions(addVersion);
    /// <summary>
    /// A plain mutable static field that starts at zero. Unlike the LockedCounter fields, it is
    /// neither readonly nor wrapped in a counter type.
    /// </summary>
    internal static int ActiveCount = 0;
  }
}
