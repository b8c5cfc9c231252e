using System;
using System.IO;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.SE.Util.Zip;
using SELREFEN.Util.JobProcessor;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// The hooks that StarBundleManager.PreProcessors and PostProcessors run on the files they
    /// match: each takes the file action and whether the file differs from the one in place, and
    /// returns the work requests to queue. A pre hook sees the new file in the sandbox
    /// (SandboxFileName), a post hook the file in its place. A hook that throws has failed.
    /// </summary>
    static partial class StarBundleProcessors
    {
        internal enum HookType
        {
            Pre,
            Post
        }

        private static string managedFile(StarBundleInfo.FileAction fa)
        {
            return Path.Combine(Util.getDestinationRoot("Managed"), fa.RelativeDest);
        }

        private static bool changes(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return isDiff && fa.Tag != StarBundleInfo.ActionType.Delete;
        }

        /// <summary>
        /// A new headend id goes to the back channel as an identity change.
        /// </summary>
        internal static FSharpList<WorkRequest> McPreProcessing(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (changes(fa, isDiff))
            {
                string oldId = new MachineConfigManager().GetHeadendId();
                string newId = SETools.DeserializeObject<MachineConfig>(fa.SandboxFileName).HeadendId;
                if (!string.Equals(oldId, newId))
                {
                    EventLogger.LogEvent(new IdentityChangeEvent("headendId", oldId, newId));
                }
            }
            return FSharpList<WorkRequest>.Empty;
        }

        /// <summary>
        /// A machine product config must configure items (as Config.MachineIsProvisioned asks).
        /// </summary>
        internal static FSharpList<WorkRequest> MpcPreProcessing(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (changes(fa, isDiff))
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fa.SandboxFileName);
                if (doc.SelectNodes("Config/ConfigDef/ConfigItems/ConfigItem").Count == 0)
                {
                    throw new Exception(string.Format("There are no values configured in {0}", fa.RelativeDest));
                }
            }
            return FSharpList<WorkRequest>.Empty;
        }

        /// <summary>
        /// Star flags must follow StarFlags.xsd.
        /// </summary>
        internal static FSharpList<WorkRequest> SfPreProcessing(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (changes(fa, isDiff))
            {
                SETools.LoadXmlDocument(fa.SandboxFileName, Path.Combine(Config.XmlSchemaRoot, "StarFlags.xsd"));
            }
            return FSharpList<WorkRequest>.Empty;
        }

        /// <summary>
        /// A local data view descriptor must make a data view of its type.
        /// </summary>
        internal static FSharpList<WorkRequest> DpGenerate(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (changes(fa, isDiff) && DataViewDescriptor.Make(textTransform.Invoke(fa.RelativeDest)) == null)
            {
                throw new Exception(string.Format("{0} makes no data view", fa.RelativeDest));
            }
            return FSharpList<WorkRequest>.Empty;
        }

        /// <summary>
        /// The records of a mapping file go to the data store.
        /// </summary>
        internal static FSharpList<WorkRequest> MoveMappingToDal(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (changes(fa, isDiff))
            {
                return FSharpList<WorkRequest>.Cons(WorkRequestFactory.Make("storeData", new[] { "File" }, new[] { managedFile(fa) }, false), FSharpList<WorkRequest>.Empty);
            }
            return FSharpList<WorkRequest>.Empty;
        }

        /// <summary>
        /// The services read the machine product config when they start: they are restarted.
        /// </summary>
        internal static FSharpList<WorkRequest> MpcPostProcessing(StarBundleInfo.FileAction fa, bool isDiff)
        {
            if (isDiff)
            {
                return FSharpList<WorkRequest>.Cons(WorkRequestFactory.Make("restartI2Service", new string[0], new string[0], false), FSharpList<WorkRequest>.Empty);
            }
            return FSharpList<WorkRequest>.Empty;
        }
    }

    /// <summary>
    /// The data type that a descriptor or mapping file names: its file name without extension.
    /// </summary>
    [Serializable]
    internal sealed class DataTypeOfFile : FSharpFunc<string, string>
    {
        public override string Invoke(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }
    }

    [Serializable]
    internal sealed class OpenZipArchive : FSharpFunc<string, ZipUtility>
    {
        public override ZipUtility Invoke(string key)
        {
            return new ZipUtility(key);
        }
    }

    [Serializable]
    internal sealed class McPreProcessingHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.McPreProcessing(fa, isDiff);
        }
    }

    [Serializable]
    internal sealed class MpcPreProcessingHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.MpcPreProcessing(fa, isDiff);
        }
    }

    [Serializable]
    internal sealed class SfPreProcessingHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.SfPreProcessing(fa, isDiff);
        }
    }

    [Serializable]
    internal sealed class DpGenerateHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.DpGenerate(fa, isDiff);
        }
    }

    [Serializable]
    internal sealed class MoveMappingToDalHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.MoveMappingToDal(fa, isDiff);
        }
    }

    [Serializable]
    internal sealed class MpcPostProcessingHook : OptimizedClosures.FSharpFunc<StarBundleInfo.FileAction, bool, FSharpList<WorkRequest>>
    {
        public override FSharpList<WorkRequest> Invoke(StarBundleInfo.FileAction fa, bool isDiff)
        {
            return StarBundleProcessors.MpcPostProcessing(fa, isDiff);
        }
    }

    /// <summary>
    /// addVersion: the list with the version in place of any of the same name.
    /// </summary>
    [Serializable]
    internal sealed class ReplaceVersion : OptimizedClosures.FSharpFunc<FSharpList<VersionInfo.Version>, VersionInfo.Version, FSharpList<VersionInfo.Version>>
    {
        public override FSharpList<VersionInfo.Version> Invoke(FSharpList<VersionInfo.Version> list, VersionInfo.Version version)
        {
            return ListModule.Append(ListModule.Filter(FSharpFunc<VersionInfo.Version, bool>.FromConverter(v => !string.Equals(v.Name, version.Name)), list), FSharpList<VersionInfo.Version>.Cons(version, FSharpList<VersionInfo.Version>.Empty));
        }
    }

    /// <summary>
    /// MergeVersionLists: the versions of the second list added to the first, one by one.
    /// </summary>
    [Serializable]
    internal sealed class MergeVersions : OptimizedClosures.FSharpFunc<FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>, FSharpList<VersionInfo.Version>>
    {
        public FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>> addVersion;

        internal MergeVersions(FSharpFunc<FSharpList<VersionInfo.Version>, FSharpFunc<VersionInfo.Version, FSharpList<VersionInfo.Version>>> addVersion)
        {
            this.addVersion = addVersion;
        }

        public override FSharpList<VersionInfo.Version> Invoke(FSharpList<VersionInfo.Version> state, FSharpList<VersionInfo.Version> versions)
        {
            return ListModule.Fold(addVersion, state, versions);
        }
    }
}
