using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SELREFEN.SE.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Represents a list of files with the key attributes so when checking a folder we can tell if we need to apply a directory update to a folder or get an unecessary update
    /// </summary>
    public class FolderSnapshot
    {
        /// <summary>
        /// The name of the snapshot file
        /// </summary>
        const string SnapshotFileName = "snapshot.xml";

        /// <summary>
        /// List of existing files in the folder
        /// Why aren't we using a dictionary here?
        /// 1.) I want the list to be sorted so the snapshot.xml file looks reasonable
        /// 2.) testing has shown that the altough dictionary is faster in a small test, a folder with 1300 files can load in only 4ms so it would be needlessly more complex to make it more efficient
        /// </summary>
        private SortedList<string, ExistingFile> existingFiles;

        /// <summary>
        /// Create a new FolderSnapshot instance by loading the snapshot.xml file from the specified folder (if exists)
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static FolderSnapshot Load(string folder)
        {
            string fileName = GetSnapshotFileName(folder);
            if (File.Exists(fileName))
            {
                try
                {
                    var ret = SETools.DeserializeObject<FolderSnapshot>(fileName);
                    // Folder is not serialized, so it is set from the path the snapshot was loaded
                    // from.
                    ret.Folder = folder;
                    return ret;
                }
                catch (Exception e)
                {
                    Log.Error("Error reading snapshot file: " + e.Message);
                    // A damaged snapshot is treated as missing, which makes the caller take a new
                    // one.
                    return null;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Create a snapshot of the specified folder
        /// </summary>
        /// <param name="folder">Target folder to snapshot</param>
        /// <param name="filePatterns">
        /// Semicolon seperated file name patterns indicating which files to index
        /// i.e. *.dll;*.exe will only index files with the .dll and .exe file extensions
        /// </param>
        /// <returns></returns>
        public static FolderSnapshot Create(string folder, string filePatterns = null)
        {
            return new FolderSnapshot(folder, filePatterns);
        }

        /// <summary>
        /// Delete the snapshot file from the folder
        /// </summary>
        /// <param name="folder"></param>
        public static void Delete(string folder)
        {
            string fileName = GetSnapshotFileName(folder);
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Validate the folder specified and return the snapshot filename
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private static string GetSnapshotFileName(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                throw new ArgumentException("The folder parameter must specify an existing directory.", "folder");
            // Saving and loading both need the folder to exist; a missing folder throws rather
            // than returning null.
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException(string.Format("The directory '{0}' does not exist.", folder));

            return Path.Combine(folder, SnapshotFileName);
        }

        /// <summary>
        /// Compares to see if the FolderSnapshot has the same FilePatterns as another
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool FilePatternsMatch(string a, string b)
        {
            // Null and "*.*" mean the same pattern set, since the constructor stores null as
            // "*.*".
            if (a == null) return (b == null || b == "*.*");
            if (b == null) return (a == "*.*");
            // Then compare as sets, so "*.exe;*.dll" matches "*.DLL;*.exe"; duplicates count, so
            // "*.dll;*.dll" does not match "*.dll".
            if (string.Compare(a, b, true) == 0) return true;

            // Check to see if the items specified are the same in a different order
            var splitA = a.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var orderedA = splitA.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase);
            var splitB = b.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var orderedB = splitB.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase);
            var itA = orderedA.GetEnumerator();
            var itB = orderedB.GetEnumerator();

            while (itA.MoveNext())
            {
                if (!itB.MoveNext())
                    return false;

                if (string.Compare(itA.Current, itB.Current, true) != 0)
                    return false;
            }
            return !itB.MoveNext();
        }

        private FolderSnapshot()
        {
            // Case-insensitive keys match how Windows treats file names, so "A.dll" and "a.dll"
            // are one entry.
            existingFiles = new SortedList<string, ExistingFile>(StringComparer.InvariantCultureIgnoreCase);
        }

        private FolderSnapshot(string folder, string filePatterns = null)
            : this()
        {
            this.Folder = Path.GetFullPath(folder);
            this.FilePatterns = string.IsNullOrEmpty(filePatterns) ? "*.*" : filePatterns;
            var files = this.GetFileNames();
            foreach (var fileName in files)
            {
                var file = new ExistingFile(fileName);
                existingFiles.Add(file.Name, file);
            }
            // Creating a snapshot always writes snapshot.xml into the folder.
            this.Save();
        }

        /// <summary>
        /// Enumerate the files from the folder matching all of the file patterns
        /// </summary>
        /// <returns></returns>
        private string[] GetFileNames()
        {
            var patterns = FilePatterns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A pattern string of only semicolons becomes "*.*".
            if (patterns.Length == 0)
            {
                FilePatterns = "*.*";
                patterns = new[] { FilePatterns };
            }
            var files = new SortedList<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var pattern in patterns)
            {
                var patternFileNames = Directory.GetFiles(Folder, pattern);
                foreach (var fileName in patternFileNames)
                {
                    // Overlapping patterns such as "*.*;*.dll" list a file once, and the snapshot
                    // file itself is never indexed.
                    if (!files.ContainsKey(fileName) && !fileName.EndsWith(@"\"+SnapshotFileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        files.Add(fileName, fileName);
                    }
                }
            }
            // Full paths are returned; entries are keyed by file name only, so callers strip the
            // folder.
            return files.Keys.ToArray();
        }

        /// <summary>
        /// Folder being indexed, full path and name
        /// Note: It is important that this is a full path, rather than a relative path because when processing snapshots we combine the relative paths
        /// </summary>
        [XmlIgnore()]
        public string Folder { get; set; }
        /// <summary>
        /// Semicolon seperated file name patterns indicating which files to index
        /// </summary>
        public string FilePatterns { get; set; }

        /// <summary>
        /// Operation counter to help prevent infinite loops when updating system critical data.  Serialize to the disk so a chain of processes will behave properly
        /// </summary>
        [XmlElement("Counter")]
        public int CounterValue { get; set; }

        [XmlIgnore()]
        public int Counter
        {
            get { return CounterValue; }
            set
            {
                // Every change is written to disk at once so a chain of processes sees the current
                // count; setting the same value does not write.
                if (value != CounterValue)
                {
                    CounterValue = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// List of files in the folder matching the file patterns
        /// </summary>
        public ExistingFile[] ExistingFiles
        {
            get { return existingFiles.Values.ToArray(); }
            set
            {
                existingFiles.Clear();
                if (value != null)
                {
                    foreach (var item in value)
                    {
                        // Add throws on a duplicate name, so a snapshot file listing the same name
                        // twice fails to load.
                        existingFiles.Add(item.Name, item);
                    };
                }
            }
        }

        /// <summary>
        /// Determines if the current snapshot accurately represents the content in the folder
        /// </summary>
        /// <returns>True if up to date</returns>
        public bool IsUpToDate()
        {
            // Get the latest files 
            var files = GetFileNames();

            // If our number of file doesn't match we know immedietly we don't have a current snapshot
            if (files.Length != existingFiles.Count)
                return false;

            foreach (var fileName in files)
            {
                ExistingFile existingFile;
                if (!existingFiles.TryGetValue(Path.GetFileName(fileName), out existingFile) || !existingFile.IsUpToDate(Folder))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Save this instance of the FileSnapshot to a snapshot.xml file in the folder specified
        /// </summary>
        private void Save()
        {
            string fileName = GetSnapshotFileName(this.Folder);
            SETools.SerializeObject<FolderSnapshot>(this, fileName);
        }

        private static string GetFileHashString(string filename)
        {
            using (var fileStream = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(fileStream);
                // Example output: "d4-1d-8c-..."; lower-case hex pairs joined by dashes, compared
                // as plain strings.
                return System.BitConverter.ToString(retVal).ToLower();
            }
        }

        public class ExistingFile
        {
            /// <summary>
            /// Used for XML serialization
            /// </summary>
            public ExistingFile() { }

            public ExistingFile(string filename)
            {
                // Name is just the file name, no path because we are using this in a snapshot of a specified folder
                Name = Path.GetFileName(filename);
                Date = File.GetLastWriteTime(filename);
                Hash = GetFileHashString(filename);
            }

            /// <summary>
            /// The name of the file ... No path info
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Hash value created for the contents of the file
            /// </summary>
            public string Hash { get; set; }

            /// <summary>
            /// Last modify date recorded for the file
            /// </summary>
            public DateTime Date { get; set; }

            /// <summary>
            /// Determines if the file is up to date with the stated attributes
            /// </summary>
            /// <param name="folder">Specifies the root to work from when looking for updates (insert this when combining the file specified in the snapshot)</param>
            /// <returns></returns>
            public bool IsUpToDate(string folder)
            {
                var combinedName = Path.Combine(folder, Name);
                // A changed write time is reported as out of date without hashing; the hash runs
                // only when the time still matches, to catch content changed with the time kept.
                if ( File.Exists( combinedName) && File.GetLastWriteTime(combinedName) == Date)
                {
                    // Only perform the check when the last modify time has changed (over reading the entire file)
                    string checkHash = GetFileHashString(combinedName);
                    return checkHash == Hash;
                }
                return false;
            }
        }
    }
}
