/*
 * Folder helpers used when applying star bundles: mapping a bundle type to its destination root,
 * listing the staged zips, moving a file into place, removing a folder a delete has emptied, and
 * deleting the sandbox.
 */
using System.IO;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// The folders of the star bundles: staging, the sandbox the entries are extracted to, and
    /// the root each bundle type's files go under.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Util
    {
        /// <summary>
        /// Example: "changeset" gives Config.ChangesetRoot. Data, and any other value
        /// parseBundleType accepts that is not named here, falls to Config.DataRoot.
        /// </summary>
        public static string getDestinationRoot(string bundleType)
        {
            switch (StarBundleInfo.parseBundleType(bundleType))
            {
                case StarBundleInfo.BundleType.Managed:
                    return Config.ManagedRoot;
                case StarBundleInfo.BundleType.Content:
                    return Config.GalvavikDataRoot;
                case StarBundleInfo.BundleType.Changeset:
                    return Config.ChangesetRoot;
                default:
                    return Config.DataRoot;
            }
        }

        /// <summary>
        /// The staged bundles, in the order of their names.
        /// </summary>
        public static FSharpList<string> getStagedBundles()
        {
            // Creates the staging folder first so that GetFiles does not throw when it does not
            // exist yet.
            JobCommon.createDir.Invoke(Config.StarBundleStaging);
            // Ordinal comparison, so "B.zip" sorts before "a.zip" and "b10.zip" before "b2.zip".
            return SeqModule.ToList(Directory.GetFiles(Config.StarBundleStaging, "*.zip").OrderBy(f => f, System.StringComparer.Ordinal));
        }

        public static void moveFileToDestination(string src, string dst)
        {
            JobCommon.createDir.Invoke(Path.GetDirectoryName(dst));
            // The existing destination is deleted first, because File.Move does not overwrite.
            JobCommon.deleteFile(dst);
            File.Move(src, dst);
        }

        /// <summary>
        /// Removes only the file's own folder and only when it holds nothing; parent folders are
        /// left as they are.
        /// </summary>
        public static void deleteEmptyDirForFile(string file)
        {
            var dir = Path.GetDirectoryName(file);
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }

        public static void cleanUpSandbox()
        {
            var sandbox = Path.Combine(Config.StarBundleStaging, "Sandbox");
            if (Directory.Exists(sandbox))
            {
                // Recursive: every file and folder extracted into the sandbox is deleted with it.
                Directory.Delete(sandbox, true);
            }
        }
    }
}
