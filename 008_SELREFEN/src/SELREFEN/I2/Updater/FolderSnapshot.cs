/*
 * Records the name, last-write time and MD5 hash of each matching file in a folder and stores that
 * record as snapshot.xml in the same folder, so a later run can tell whether the folder changed.
 * Create scans the folder and writes the record at once. Load reads it back and restores Folder,
 * which is not stored. IsUpToDate rescans with the stored patterns and compares the files. Counter
 * lives in the same file, and each change to it rewrites the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using SELREFEN.Util.Interfaces.Logging;
using SELREFEN.SE.SNMP.Manager;
using SELREFEN.SE.SNMP.Util;
using SELREFEN.Util;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.Updater
{
   public class FolderSnapshot
   {
      private const string SnapshotFileName = "snapshot.xml";
      /// <summary>
      /// Keyed by bare file name, compared case-insensitively, so lookups in IsUpToDate ignore case
      /// and ExistingFiles comes out sorted by name.
      /// </summary>
      private SortedList<string, ExistingFile> existingFiles;

      private FolderSnapshot()
      {
         existingFiles = new SortedList<string, ExistingFile>(StringComparer.InvariantCultureIgnoreCase);
      }

      /// <summary>
      /// Used only by Create. The path is made absolute, an empty pattern list becomes "*.*", every
      /// matching file is hashed, and the snapshot is written straight away, so a missing folder
      /// throws here.
      /// </summary>
      private FolderSnapshot(string folder, string filePatterns = null)
         : this()
      {
         Folder = Path.GetFullPath(folder);
         FilePatterns = string.IsNullOrEmpty(filePatterns) ? "*.*" : filePatterns;
         string[] files = GetFileNames();
         foreach(string filename in files)
         {
            ExistingFile existingFile = new ExistingFile(filename);
            existingFiles.Add(existingFile.Name, existingFile);
         }
         Save();
      }

      /// <summary>
      /// Returns null when no snapshot file exists or it cannot be read; read errors are logged. An
      /// empty or missing folder throws from GetSnapshotFileName before that. Folder is set from
      /// the argument as given because it is not stored.
      /// </summary>
      public static FolderSnapshot Load(String folder)
      {
         String filename = GetSnapshotFileName(folder);
         if (File.Exists(filename))
            try
            {
               FolderSnapshot result = SETools.DeserializeObject<FolderSnapshot>(filename);
               result.Folder = folder;
               return result;
            }
            catch (Exception exception)
            {
               SELREFEN.Util.Logging.Log.Error("Error reading snapshot file: " + exception.Message);
            }
         return null;
      }

      public static FolderSnapshot Create(String folder, string filePatterns=null)
      {
         return new FolderSnapshot(folder, filePatterns);
      }

      public static void Delete(String folder)
      {
         String fileName = GetSnapshotFileName(folder);
         if (File.Exists(fileName))
            File.Delete(fileName);
      }

      [XmlIgnore]
      public string Folder
      {
         get; set;
      }

      public string FilePatterns
      {
         get; set;
      }

      /// <summary>
      /// Stored value behind Counter. Setting it directly never saves, so it can be filled in while
      /// the object is read back and Folder is still unset, when Save would throw.
      /// </summary>
      [XmlElement("Counter")]
      public int CounterValue
      {
         get; set;
      }

      [XmlIgnore]
      public int Counter
      {
         get
         {
            return CounterValue;
         }
         // The file is rewritten only when the value actually changes.
         set
         {
            if (value != CounterValue)
            {
               CounterValue = value;
               Save();
            }
         }
      }

      /// <summary>
      /// The setter replaces the whole collection. Two entries whose names differ only by case
      /// throw, because their keys clash.
      /// </summary>
      public ExistingFile[] ExistingFiles
      {
         get
         {
            return existingFiles.Values.ToArray();
         }
         set
         {
            existingFiles.Clear();
            if (null != value)
               foreach (ExistingFile existingFile in value)
               {
                  existingFiles.Add(existingFile.Name, existingFile);
               }
         }
      }

      /// <summary>
      /// An added or removed file changes the count and returns false at once. Otherwise each
      /// current file must be found by name and still have its recorded write time and hash. For
      /// example, two stored zips and two on disk, one rewritten, fail on that file.
      /// </summary>
      public Boolean IsUpToDate()
      {
         string[] files = GetFileNames();
         if(files.Length != existingFiles.Count)
            return false;

         foreach(string filename in files)
         {
            ExistingFile existingFile;
            if( !existingFiles.TryGetValue(Path.GetFileName(filename), out existingFile) || !existingFile.IsUpToDate(Folder))
               return false;
         }
         return true;
      }

       public class ExistingFile
       {
           public ExistingFile()
           {
           }

           public ExistingFile(string filename)
           {
               Name = Path.GetFileName(filename);
               Date = File.GetLastWriteTime(filename);
               Hash = GetFileHashString(filename);
           }

           public string Name
           {
               get;
               set;
           }

           public string Hash
           {
               get;
               set;
           }

           public DateTime Date
           {
               get;
               set;
           }

           /// <summary>
           /// The hash is computed only when the write time matches exactly. A file missing from
           /// folder returns false.
           /// </summary>
           public Boolean IsUpToDate(string folder)
           {
               String filename = Path.Combine(folder, Name);
               if(File.Exists(filename) && File.GetLastWriteTime(filename) == Date)
               {
                   string hash = GetFileHashString(filename);
                   return hash == Hash;
               }
               return false;
           }
       }

      /// <summary>
      /// Rejects a null or empty folder, and one that does not exist, before building the path of
      /// snapshot.xml.
      /// </summary>
      private static string GetSnapshotFileName(String folder)
      {
         if (string.IsNullOrEmpty(folder))
            throw new ArgumentException("The folder parameter must specify an existing directory.", "folder");
         if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException(string.Format("The directory '{0}' does not exist.", folder));
         return Path.Combine(folder, SnapshotFileName);
      }

      private static bool FilePatternsMatch(string a, string b)
      {
          if(null == a)
          {
              return null == b || "*.*" == b;
          }
          if(null == b)
          {
              return "*.*" == a;
          }
          if(0 == String.Compare(a, b, true))
              return true;
          char[] separators = new [] { ';' };
          IEnumerator<string> ia = a.Split(separators, StringSplitOptions.RemoveEmptyEntries).OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase).GetEnumerator();
          IEnumerator<string> ib = b.Split(separators, StringSplitOptions.RemoveEmptyEntries).OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase).GetEnumerator();
          while(ia.MoveNext())
          {
              if(!ib.MoveNext())
                  return false;
              if( 0 != String.Compare(ia.Current, ib.Current, true))
                  return false;
          }
          return !ib.MoveNext();
      }

      /// <summary>
      /// Returns full paths sorted case-insensitively, each listed once even if several patterns
      /// match it, e.g. a.zip under "*.zip;a*". A list with no entries, such as ";", is replaced by
      /// "*.*" in FilePatterns itself. The snapshot file is left out so writing it does not change
      /// the compared set.
      /// </summary>
      private string[] GetFileNames()
      {
          string[] patterns = FilePatterns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
          if( 0 == patterns.Length )
          {
              FilePatterns = "*.*";
              patterns = new[] { FilePatterns };
          }
          SortedList<string, string> masterList = new SortedList<string, string>(StringComparer.InvariantCultureIgnoreCase);
          foreach(String pattern in patterns)
          {
              string[] filenames = Directory.GetFiles(Folder, pattern);
              foreach(String filename in filenames )
              {
                  if( ! masterList.ContainsKey(filename) && !filename.EndsWith(@"\snapshot.xml", StringComparison.InvariantCultureIgnoreCase))
                      masterList.Add(filename, filename);
              }
          }
          return masterList.Keys.ToArray();
      }

               /// <summary>
               /// I chose ToLower because the sample file and test code seemed to contain lower case hex
               /// </summary>
       private static string GetFileHashString(string filename)
       {
           using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
           {
               MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
               byte[] hash = md5.ComputeHash(fileStream);
               // BitConverter gives hyphen-separated hex pairs, and IsUpToDate compares this
               // string exactly with the stored Hash.
               return BitConverter.ToString(hash).ToLower();
           }
       }

       private void Save()
       {
           string snapshotFileName = GetSnapshotFileName(Folder);
           SETools.SerializeObject(this, snapshotFileName);
       }
   }
}
