/*
 * Reads a StarBundle's manifest out of its zip into immutable FileAction and Manifest records, and
 * decides whether the bundle may be applied yet. isBundleReady gets the opened zip from
 * StarBundleManager.ZipCache, passes it to readManifest, and compares the manifest's ApplyTime
 * with the local clock. Any exception on that path is logged, and the bundle goes to
 * moveInvalidStarBundleInvalid, which drops its cache entry and moves the file into the
 * invalid-bundles folder. BundleInfo pairs a ready bundle's path with its manifest for the code
 * that applies it.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.FS.StarBundle;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util.Zip;

namespace SELREFEN.I2.FS
{
    /// <summary>
    /// What a StarBundle is: a zip file whose entry Manifest.xml names the bundle type, its
    /// version, the time from which it may be applied, and one FileAction per file:
    /// &lt;StarBundle type="Managed" version="3" applyTime="2024-05-01T00:00:00"&gt;
    ///   &lt;FileAction action="Add|Update|Delete" src="zip entry" dest="path under the type's root"
    ///     lastModified="2024-05-01T10:00:00" md5=".." size=".." flags=".."/&gt;
    /// &lt;/StarBundle&gt;
    /// A file's lastModified is its version: ISO 8601, so later versions sort after earlier ones.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class StarBundleInfo
    {
        /// <summary>
        /// readManifest looks this name up with GetEntry and throws when the zip has no entry of
        /// that name.
        /// </summary>
        public const string ManifestEntryName = "Manifest.xml";

        /// <summary>
        /// Each type of bundle has its own destination root (StarBundle.Util.getDestinationRoot)
        /// and its own [Type]Version.xml.
        /// </summary>
        public enum BundleType
        {
            Managed,
            Content,
            Changeset,
            Data
        }

        /// <summary>
        /// Parsed from the action attribute without regard to case, so "update" and "Update" both
        /// give Update. Any other text makes Enum.Parse throw, which isBundleReady treats as an
        /// invalid bundle.
        /// </summary>
        public enum ActionType
        {
            Add,
            Update,
            Delete
        }

        [Serializable]
        public class FileAction
        {
            /// <summary>
            /// readManifest passes null for sandboxFileName. bootstrapFile passes a null zip entry
            /// name and a sandbox file it has already written.
            /// </summary>
            public FileAction(ActionType tag, string zipEntryName, string relativeDest, string flags, string md5Hash, string dateLastModified, long size, string sandboxFileName)
            {
                Tag = tag;
                ZipEntryName = zipEntryName;
                RelativeDest = relativeDest;
                Flags = flags;
                Md5Hash = md5Hash;
                DateLastModified = dateLastModified;
                Size = size;
                SandboxFileName = sandboxFileName;
            }

            public ActionType Tag { get; private set; }
            public string ZipEntryName { get; private set; }
            public string RelativeDest { get; private set; }
            public string Flags { get; private set; }
            public string Md5Hash { get; private set; }
            /// <summary>
            /// Kept as the manifest's text, not parsed; VersionInfo.updateVersion stores it as the
            /// file's version number.
            /// </summary>
            public string DateLastModified { get; private set; }
            /// <summary>
            /// 0 when the manifest has no size attribute or it is empty; a size that is not a valid
            /// long makes readManifest throw.
            /// </summary>
            public long Size { get; private set; }
            /// <summary>
            /// Where the entry was extracted to; null until then.
            /// </summary>
            public string SandboxFileName { get; private set; }
        }

        [Serializable]
        public class Manifest
        {
            public Manifest(BundleType bundleType, string version, string bundleFileName, DateTime applyTime, FSharpList<FileAction> actions)
            {
                BundleType = bundleType;
                Version = version;
                BundleFileName = bundleFileName;
                ApplyTime = applyTime;
                Actions = actions;
            }

            public BundleType BundleType { get; private set; }
            public string Version { get; private set; }
            /// <summary>
            /// Only the file-name part of the bundle's path, from Path.GetFileName.
            /// </summary>
            public string BundleFileName { get; private set; }
            /// <summary>
            /// DateTime.MinValue when the manifest gives no applyTime, so such a bundle is ready at
            /// once.
            /// </summary>
            public DateTime ApplyTime { get; private set; }
            public FSharpList<FileAction> Actions { get; private set; }
        }

        [Serializable]
        public class BundleInfo
        {
            public BundleInfo(string path, Manifest manifest)
            {
                this.path = path;
                this.manifest = manifest;
            }

            public string path { get; private set; }
            public Manifest manifest { get; private set; }
        }

        /// <summary>
        /// Case-insensitive, so "managed" gives Managed. A missing type attribute arrives here as
        /// "" through attr, and Enum.Parse throws on that as it does on an unknown name, so a
        /// manifest with a bad type fails in readManifest.
        /// </summary>
        public static BundleType parseBundleType(string bundleType)
        {
            return (BundleType)Enum.Parse(typeof(BundleType), bundleType, true);
        }

        /// <summary>
        /// Gives "" for a missing attribute, so callers test IsNullOrEmpty rather than null, and an
        /// absent src or dest becomes an empty string.
        /// </summary>
        private static string attr(XmlNode node, string name)
        {
            XmlAttribute a = node.Attributes[name];
            return a == null ? "" : a.Value;
        }

        /// <summary>
        /// Reads only the manifest entry from the zip that is already open; path serves just the
        /// error message and BundleFileName.
        /// </summary>
        public static Manifest readManifest(string path, ZipUtility zipUtil)
        {
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the manifest are not fetched
            // while loading.
            doc.XmlResolver = null;
            var entry = zipUtil.ZipFile.GetEntry(ManifestEntryName);
            if (entry == null)
            {
                throw new Exception(string.Format("StarBundle {0} has no {1}", path, ManifestEntryName));
            }
            using (var stream = zipUtil.ZipFile.GetInputStream(entry))
            {
                doc.Load(stream);
            }
            XmlElement root = doc.DocumentElement;
            // One FileAction per FileAction element that is a direct child of the root, in
            // document order; deeper elements of that name are not matched by
            // SelectNodes("FileAction").
            var actions = SeqModule.ToList(SeqModule.Map(FuncConvert.ToFSharpFunc<XmlNode, FileAction>(fa =>
                new FileAction((ActionType)Enum.Parse(typeof(ActionType), attr(fa, "action"), true), attr(fa, "src"), attr(fa, "dest"), attr(fa, "flags"), attr(fa, "md5"), attr(fa, "lastModified"),
                    string.IsNullOrEmpty(attr(fa, "size")) ? 0L : long.Parse(attr(fa, "size")), null)),
                SeqModule.Cast<XmlNode>(root.SelectNodes("FileAction"))));
            string applyTime = attr(root, "applyTime");
            // applyTime is parsed with the invariant culture. A text without an offset gives a
            // DateTime of unspecified kind, which isBundleReady compares with local time by its
            // ticks.
            return new Manifest(parseBundleType(attr(root, "type")), attr(root, "version"), Path.GetFileName(path),
                string.IsNullOrEmpty(applyTime) ? DateTime.MinValue : DateTime.Parse(applyTime, System.Globalization.CultureInfo.InvariantCulture), actions);
        }

        /// <summary>
        /// The bundle when its apply time has come; None while it has to wait. A bundle whose
        /// manifest can't be read is moved to the invalid bundles.
        /// </summary>
        public static FSharpOption<BundleInfo> isBundleReady(string path)
        {
            // Exceptions from the cache, from readManifest or from parsing all land in the catch,
            // so one broken bundle is moved aside instead of failing the caller.
            try
            {
                var manifest = readManifest(path, StarBundleManager.ZipCache.Get(path));
                // Example: an applyTime one hour ahead of the local clock makes this true, so the
                // bundle is logged and stays staged; a call made after that hour returns it.
                if (manifest.ApplyTime > DateTime.Now)
                {
                    FSharpFunc<string, DateTime>.InvokeFast(JobCommon.logInfo<FSharpFunc<string, FSharpFunc<DateTime, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<DateTime, Unit>>, Unit, string, Unit, Tuple<string, DateTime>>("StarBundle %s waits until %O")), path, manifest.ApplyTime);
                    // null is F#'s representation of None for FSharpOption, so callers see None.
                    return null;
                }
                return FSharpOption<BundleInfo>.Some(new BundleInfo(path, manifest));
            }
            catch (Exception e)
            {
                FSharpFunc<string, Exception>.InvokeFast(JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("Invalid starbundle %s %A")), path, e);
                // Runs only for bundles that threw; a bundle that is merely waiting is not moved.
                moveInvalidStarBundleInvalid(path);
                return null;
            }
        }

        /// <summary>
        /// The path is removed from ZipCache even when the file is already gone. An earlier file of
        /// the same name in the invalid folder is deleted first, because File.Move throws when the
        /// target exists.
        /// </summary>
        public static void moveInvalidStarBundleInvalid(string path)
        {
            StarBundleManager.ZipCache.Remove(path);
            if (File.Exists(path))
            {
                var invalid = Path.Combine(Config.StarBundleInvalidBundles, Path.GetFileName(path));
                JobCommon.deleteFile(invalid);
                File.Move(path, invalid);
                JobCommon.logWarning<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("StarBundle moved to %s")).Invoke(invalid);
            }
        }
    }
}
