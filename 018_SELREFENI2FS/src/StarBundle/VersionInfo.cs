/*
 * Reads and writes the per-type version file under Config.StateRoot as a list of Version records.
 * getAllVersionsOnDisk first calls StarBundleManager.checkBackupFile on the file. It then returns
 * an empty list when the file does not exist, or else one Version per Versions/FileVersion
 * element. saveVersions writes a complete new document from a list, replacing the old one.
 * updateVersion turns an applied FileAction into the record that goes into that list.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.FS.StarBundle
{
    /// <summary>
    /// The versions of the files that the bundles of one type have applied, kept in
    /// State/[Type]Version.xml: &lt;Versions&gt;&lt;FileVersion name version deleted appliedDate/&gt;...
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class VersionInfo
    {
        [Serializable]
        public class Version
        {
            public Version(string name, string versionNum, bool deleted, string appliedDate)
            {
                Name = name;
                VersionNum = versionNum;
                Deleted = deleted;
                AppliedDate = appliedDate;
            }

            /// <summary>
            /// The file's path under its bundle type's root, as the manifest gives it.
            /// </summary>
            public string Name { get; private set; }
            /// <summary>
            /// The FileAction's DateLastModified text, exactly as the manifest gave it.
            /// </summary>
            public string VersionNum { get; private set; }
            /// <summary>
            /// Written as bool.ToString gives it and read back with bool.Parse, which accepts
            /// either case but throws on the "" that GetAttribute returns for a missing attribute.
            /// </summary>
            public bool Deleted { get; private set; }
            public string AppliedDate { get; private set; }
        }

        /// <summary>
        /// Example: "content" gives ContentVersion.xml under StateRoot; the enum name is used in
        /// its declared case, whatever the case of the input.
        /// </summary>
        public static string getVersionFile(string bundleType)
        {
            return Path.Combine(Config.StateRoot, StarBundleInfo.parseBundleType(bundleType) + "Version.xml");
        }

        public static FSharpList<Version> getAllVersionsOnDisk(string bundleType)
        {
            var file = getVersionFile(bundleType);
            // Runs before the existence check, so that check sees the file as checkBackupFile
            // leaves it.
            StarBundleManager.checkBackupFile(file);
            if (!File.Exists(file))
            {
                return FSharpList<Version>.Empty;
            }
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(file);
            return SeqModule.ToList(SeqModule.Map(FuncConvert.ToFSharpFunc<XmlElement, Version>(fv =>
                new Version(fv.GetAttribute("name"), fv.GetAttribute("version"), bool.Parse(fv.GetAttribute("deleted")), fv.GetAttribute("appliedDate"))),
                SeqModule.Cast<XmlElement>(doc.SelectNodes("Versions/FileVersion"))));
        }

        /// <summary>
        /// Builds the document fresh, so the caller must pass every version of the type, not only
        /// the changed ones.
        /// </summary>
        public static void saveVersions(string bundleType, FSharpList<Version> versions)
        {
            var file = getVersionFile(bundleType);
            // createDocument returns a pair: Item1 is the document that gets saved, Item2 is the
            // root element the FileVersion elements are appended to.
            var doc = XmlProcessor.createDocument("Versions");
            foreach (Version v in versions)
            {
                XmlNode fv = XmlProcessor.appendElement(doc.Item2, "FileVersion");
                XmlProcessor.appendAttribute(fv, "name", v.Name);
                XmlProcessor.appendAttribute(fv, "version", v.VersionNum);
                XmlProcessor.appendAttribute(fv, "deleted", v.Deleted.ToString());
                XmlProcessor.appendAttribute(fv, "appliedDate", v.AppliedDate);
            }
            // Creates StateRoot before saving, because XmlDocument.Save does not create folders.
            JobCommon.createDir.Invoke(Config.StateRoot);
            doc.Item1.Save(file);
        }

        /// <summary>
        /// The version that applying the action gives its file.
        /// </summary>
        public static Version updateVersion(StarBundleInfo.FileAction fa, bool deleted)
        {
            // appliedDate is local time on a 12-hour clock with an AM/PM designator. The / and :
            // in the format are replaced by the current culture's separators, so this text does
            // not sort like the version text.
            return new Version(fa.RelativeDest, fa.DateLastModified, deleted, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt"));
        }
    }
}
