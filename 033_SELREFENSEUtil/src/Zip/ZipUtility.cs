/*
 * Opens an existing zip archive with SharpZipLib's ZipFile and extracts one named entry to a
 * caller-given path, or many entries into a destination directory. The bulk extraction methods
 * resolve each entry name through CombineEntryPath, which throws IOException when the result falls
 * outside the destination, and all extraction writes files through StreamToFile. The regex and
 * wildcard overloads reduce to the predicate overload and skip directory entries. The archive
 * stays open from construction until Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using SELREFEN.Util;

namespace SELREFEN.SE.Util.Zip
{
    public class ZipUtility : IDisposable
    {
        private ZipFile zipFile;
        public ZipFile ZipFile { get { return zipFile; } }

        public ZipUtility(string zipFileName)
        {
            // Throws FileNotFoundException carrying the path before any archive is opened.
            if (!File.Exists(zipFileName))
            {
                throw new FileNotFoundException(
                    string.Format("The given zip file '{0}' does not exist", zipFileName), zipFileName);
            }
            zipFile = new ZipFile(zipFileName);
        }

        public void Extract(string entry, string outputFile)
        {
            ZipEntry ze = ZipFile.GetEntry(entry);
            // GetEntry returns null for an unknown name, which is reported as
            // FileNotFoundException.
            if (ze == null)
            {
                throw new FileNotFoundException(
                    string.Format("The file {0} could not be found inside zip file {1}",
                    entry, ZipFile.Name), entry);
            }

            string dir = Path.GetDirectoryName(outputFile);
            // A bare file name has an empty directory part, and Directory.CreateDirectory rejects
            // an empty string, so it is skipped.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (Stream inputStream = ZipFile.GetInputStream(ze))
            {
                StreamToFile(inputStream, outputFile);
            }
        }//END Extract

        public void ExtractAll(string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (ZipEntry e in ZipFile)
            {
                // Entries that are neither directories nor files are skipped.
                if (e.IsDirectory)
                {
                    Directory.CreateDirectory(CombineEntryPath(destination, e.Name));
                }
                else if (e.IsFile)
                {
                    string outputFile = CombineEntryPath(destination, e.Name);
                    string dir = Path.GetDirectoryName(outputFile);
                    // Parent directories are created for every file, since an archive need not
                    // hold explicit directory entries.
                    Directory.CreateDirectory(dir);
                    using (Stream inputStream = ZipFile.GetInputStream(e))
                    {
                        StreamToFile(inputStream, outputFile);
                    }
                }
            }
        }//END ExtractAll

        /// <summary>
        /// The returned list holds output paths of extracted files only, so matching "a/" and
        /// "a/b.txt" creates both but returns one path.
        /// </summary>
        public List<string> ExtractAllMatching(Predicate<ZipEntry> test, string destination)
        {
            List<string> matches = new List<string>();
            Directory.CreateDirectory(destination);
            foreach (ZipEntry e in ZipFile)
            {
                if (test(e))
                {
                    if (e.IsDirectory)
                    {
                        Directory.CreateDirectory(CombineEntryPath(destination, e.Name));
                    }
                    else
                    {
                        // Unlike ExtractAll, any non-directory entry that passes the test is
                        // written.
                        string outputFile = CombineEntryPath(destination, e.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
                        using (Stream inputStream = ZipFile.GetInputStream(e))
                        {
                            StreamToFile(inputStream, outputFile);
                        }
                        matches.Add(outputFile);
                    }
                }
            }
            return matches;
        }//END ExtractAllMatching

        public List<string> ExtractAllMatching(Regex r, string destination)
        {
            return ExtractAllMatching(delegate(ZipEntry e)
            {
                // Directory entries are excluded, so only files are extracted and listed.
                return !e.IsDirectory && r.IsMatch(e.Name);
            }, destination);
        }//END ExtractAllMatching

        public List<string> ExtractAllMatching(string wildcard, string destination)
        {
            Regex r = new Regex(WildcardToRegex(wildcard));
            return ExtractAllMatching(r, destination);
        }//END ExtractAllMatching

        public void Dispose()
        {
            // Closes the archive.
            ZipFile.Close();
        }//END Dispose

        private static void StreamToFile(Stream inputStream, string outputFile)
        {
            // FileMode.Create overwrites an existing output file.
            using (FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                Toolbox.CopyStream(inputStream, outputStream);
            }
        }//END StreamToFile

        /// <summary>
        /// With base "out", entry "a/b.txt" resolves under out and is returned, while "../x.txt"
        /// resolves beside out and throws. Appending the separator to root stops "out2" from
        /// passing as a child of "out". Comparison ignores case.
        /// </summary>
        private static string CombineEntryPath(string baseDir, string entryName)
        {
            string combined = Path.Combine(baseDir, entryName);
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("Zip entry '{0}' lies outside the target directory", entryName));
            }
            return combined;
        }//END CombineEntryPath

        /// <summary>
        /// Regex.Escape turns * and ? into \* and \?, which are swapped for .* and ., so "*.xml"
        /// becomes ^.*\.xml$ and also matches "dir/a.xml".
        /// </summary>
        private static string WildcardToRegex(string pattern)
        {
            return "^" + Regex.Escape(pattern).
                Replace("\\*", ".*").
                Replace("\\?", ".") + "$";
        }//END WildcardToRegex

    }
}
