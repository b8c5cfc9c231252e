using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;


using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Timers;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// Remote File System (RFS) Directory Watcher.
    /// </summary>
    /// <remarks>
    /// Notify external processes of new files detected via a regular expression 
    /// scan of an rfs directory.
    /// 
    /// ReceivedFilesFromProducers determines new data and made available to original
    /// data requestors in the form of a string array of file paths.
    /// </remarks>
    public sealed class RFSDirectoryWatcherTask : DirectoryWatcherTask
    {
        /// <summary>
        /// Creates a new DataRequestWatcher instance.
        /// </summary>
        /// <param name="path">directory path to check for files</param>
        /// <param name="regEx">regular expression specifying which files to match</param>
        /// <param name="timer">trigger for when the directory is scanned</param>
        public RFSDirectoryWatcherTask(String path, string regEx, AbstractTimer timer)
            : this(path, regEx, timer, "")
        {
        }

        /// <summary>
        /// Creates a new DataRequestWatcher instance.
        /// </summary>
        /// <param name="path">directory path to check for files</param>
        /// <param name="regEx">regular expression specifying which files to match</param>
        /// <param name="timer">trigger for when the directory is scanned</param>
        /// <param name="recoveryFile">full path to recovery file's shared directory</param>
        public RFSDirectoryWatcherTask(String path, string regEx, AbstractTimer timer, string recoveryFile)
            : this(path, regEx, timer, recoveryFile, true)
        {
        }

        /// <summary>
        /// Creates a new DataRequestWatcher instance.
        /// </summary>
        /// <param name="path">directory path to check for files</param>
        /// <param name="regEx">regular expression specifying which files to match</param>
        /// <param name="timer">trigger for when the directory is scanned</param>
        /// <param name="recoveryFile">full path to a file in a shared directory containing the last scan time</param>
        /// <param name="needsTimeliness">set to false when not worried about file write time</param>
        public RFSDirectoryWatcherTask(String path, string regEx, AbstractTimer timer, string recoveryFile, bool needsTimeliness)
            : base(path, regEx)
        {

            // Store the setttings specific to this Watcher
            this.SetDetails(string.Format("RFSDirectoryWatcherTask({0}, {1}, {2}, {3})", path, regEx, timer, recoveryFile));
            this.timer = timer;
            this.recoveryFile = recoveryFile;
            this.needsTimeliness = needsTimeliness;

            // Obtain the necessary directory specific information
            this.InitializeDirectory();

            // Register to nofity this object whenever the DirectoryWatcherTask.Timer fires
            timer.Elapsed += (a, b) =>
            {
                this.Run();
            };
        }

        private AbstractTimer timer;
        private string recoveryFile = "";
        private DateTime lastScanTime;
        private DateTime currentScanTime;
        private bool needsTimeliness = true;
        /// <summary>
        /// Files written up to 6 minutes before the last scan still count as new, which covers
        /// clock skew and slow writers.
        /// </summary>
        private TimeSpan cushion = new TimeSpan(0, 6, 0);
        private List<FileInfo> previousDirectoryScan;
        private DirectoryInfo dir;
        private bool isRecovering;
        private bool isErrorLogged;
        private bool isDirectoryInitialized;

        public override void Start()
        {
            base.Start();
            timer.Start();
            SignalStart();
        }

        public override void Stop()
        {
            base.Stop();
            timer.Stop();
            SignalStop();
        }


        private void Run()
        {
            try
            {
                // Until initialization succeeds, a tick performs no scan and raises no file event.
                if (!isDirectoryInitialized)
                    this.InitializeDirectory();
                else
                    Run_();
            }
            catch (Exception e)
            {
                Log.Error(String.Format("Unhandled Exception: {0}", e));
                SignalException(e);
            }
        }

        /// <summary>
        /// Runs this object's timer triggered task.  (Try to catch any exceptions that may want to take this thread down
        /// and log them)
        /// </summary>
        private void Run_()
        {
            List<FileInfo> currentDirectoryScan = new List<FileInfo>();
            List<List<string>> fileFiltering = new List<List<string>>();

            currentScanTime = DateTime.Now;

            // The recovered scan time is read lazily, on the first run after initialization, and
            // only once.
            if (isRecovering)
            {
                lastScanTime = GetLastDirScanTime();
                isRecovering = false;
            }

            try
            {
                currentDirectoryScan = GetDirSnapShot();
                fileFiltering = GetDirectoryChanges(currentDirectoryScan);
                // The baseline snapshot and scan time move forward only after a successful scan. A
                // failed scan is compared against the older state next time.
                previousDirectoryScan = currentDirectoryScan;
                lastScanTime = currentScanTime;

                if (isErrorLogged)
                {
                    isErrorLogged = false;
                    Log.Info("Watcher for files {0} in {1} restarted.", FileRegEx.ToString(), path);
                }
            }
            catch
            {
                // A single empty list serves as all three results, so subscribers are still
                // notified on failure, with nothing to report.
                List<string> EmptyFiles = new List<string>();
                fileFiltering.Add(EmptyFiles); // new
                fileFiltering.Add(EmptyFiles); // changed
                fileFiltering.Add(EmptyFiles); // deleted
                if (!isErrorLogged)
                {
                    Log.Error("Unable to watch for files {0} in {1}.", FileRegEx.ToString(),path);
                    isErrorLogged = true;
                }
            }
            // Result lists are indexed in order new, changed, deleted, the same order
            // GetDirectoryChanges builds them.
            OnFilesChanged(fileFiltering[0], fileFiltering[1], fileFiltering[2]);


            // The recovery file is rewritten after every run, even a failed one, and then holds
            // the last successful scan time.
            if (recoveryFile.Length > 0)
                WriteLastScanTime();
        }
        /// <summary>
        /// Obtains the necessary directory specific information
        /// </summary>
        private void InitializeDirectory()
        {
            if (isDirectoryInitialized)
                return;


            // If the directory is missing, the method returns without setting the initialized
            // flag, so the next timer tick tries again.
            dir = new DirectoryInfo(Toolbox.GetFilePath(path));

            // If this directory does not exist and its the first time we've looked for it, log the error.
            if (!dir.Exists)
            {
                if (!isErrorLogged)
                {
                    Log.Error("Unable to watch for files {0} in {1} because directory does not exist.", FileRegEx.ToString(), path);
                    isErrorLogged = true;
                }
                return;
            }

            // In recovery mode the baseline is empty. Every matching file on the first scan then
            // counts as new, limited by the timeliness check against the recovered time.
            previousDirectoryScan = new List<FileInfo>();
            if (recoveryFile.Length > 0)
            {
                // Obtain the last time this timer ran from the recovery file
                // if available set the lastScanTime to recovery time;
                // otherwise log the error and use 'now' as the last scan time
                isRecovering = true;
            } else
            {
                isRecovering = false;
                lastScanTime = DateTime.Now;
                previousDirectoryScan = GetDirSnapShot();
            }
            isDirectoryInitialized = true;

        }

        /// <summary>
        /// Gets the file changes in the directory. 
        /// </summary>
        /// <param name="currentScan">the most recent directory scan</param>
        /// <returns>a list of three lists containing the names of files new, modified and deleted since the previous scan.</returns>
        private List<List<String>> GetDirectoryChanges(List<FileInfo> currentScan)
        {
            List<String> newFiles = new List<string>();
            List<String> modifiedFiles = new List<string>();
            List<String> deletedFiles = new List<string>();

            List<FileInfo> localPrevious = new List<FileInfo>(previousDirectoryScan);
            List<List<String>> fileListings = new List<List<string>>();

            foreach (FileInfo file in currentScan)
            {
                // Files are matched by full path, so this comparison is quadratic in the number of
                // files.
                int index = localPrevious.FindIndex(delegate(FileInfo fileExists)
                {
                    return fileExists.FullName.Equals(file.FullName);
                });

                if (index >= 0)
                {
                    FileInfo previous = localPrevious[index];
                    // Each matched file is removed, which leaves only files that have disappeared
                    // since the previous scan.
                    localPrevious.Remove(localPrevious[index]);

                    if (HasFileChanged(file, previous))
                        modifiedFiles.Add(file.FullName);
                }
                else if (needsTimeliness)
                {
                    if (IsTimelyFile(file))
                        newFiles.Add(file.FullName);
                }
                else
                    newFiles.Add(file.FullName);
            }

            // localPrevious now contains everything that has been deleted
            foreach (FileInfo file in localPrevious)
            {
                deletedFiles.Add(file.FullName);
            }

            fileListings.Add(newFiles);
            fileListings.Add(modifiedFiles);
            fileListings.Add(deletedFiles);

            return fileListings;
        }

        /// <summary>
        /// Retrieves a list of files in the specified directory
        /// </summary>
        /// <returns>a list of files</returns>
        private List<FileInfo> GetDirSnapShot()
        {
            // Refresh is needed because DirectoryInfo caches its state. Without it, Exists and the
            // listing could be stale.
            dir.Refresh();
            List<FileInfo> filesInDir = new List<FileInfo>(dir.GetFiles());
            List<FileInfo> matchedFiles = new List<FileInfo>();

            foreach (FileInfo file in filesInDir)
            {
                // Only the file name, not the full path, is tested against the pattern.
                if (FileRegEx.IsMatch(file.Name))
                {
                    matchedFiles.Add(file);
                }
            }

            return matchedFiles;
        }

        /// <summary>
        /// Gets the last time this timer ran from the specified recovery file
        /// </summary>
        /// <returns>the last time this timer ran</returns>
        private DateTime GetLastScanTime()
        {
            DateTime lastTime = new DateTime();
            using (StreamReader sr = new StreamReader(Toolbox.GetFilePath(recoveryFile)))
            {
                // The first line is parsed with the current culture, which matches how
                // WriteLastScanTime formats it.
                lastTime = DateTime.Parse(sr.ReadLine());
            }
            return lastTime;
        }

        /// <summary>
        /// Gets the last time this timer ran from a recovery file
        /// </summary>
        /// <returns>the last time this timer ran, or now if the recovery file cannot be read</returns>
        private DateTime GetLastDirScanTime()
        {
            DateTime lastTime = new DateTime();
            try
            {
                lastTime = GetLastScanTime();
            }
            catch
            {
                Log.Warning("The file {0} does not exist. Using 'now' as the last scan time.", recoveryFile);
                lastTime = DateTime.Now;
            }
            return lastTime;
        }

        /// <summary>
        /// Checks if the given file has changed (i.e. the last modified time has been updated)
        /// </summary>
        /// <param name="file1">the new files</param>
        /// <param name="file2">the old files</param>
        /// <returns>true if the last write times differ</returns>
        private bool HasFileChanged(FileInfo file1, FileInfo file2)
        {
            bool hasChanged = false;
            // Only the last write time is compared. A change in size alone is not detected.
            if (file1.LastWriteTime != file2.LastWriteTime)
            {
                hasChanged = true;
            }
            return hasChanged;
        }

        /// <summary>
        /// Checks if the last time this timer ran is newer than the specified file
        /// </summary>
        /// <param name="file">a file in list of files</param>
        /// <returns>true if the file was written after the last timer ran. Otherwise, returns false</returns>
        private bool IsTimelyFile(FileInfo file)
        {
            bool isGoodFile = true;
            // For example, with a last scan at 10:00, a file written at 09:55 is timely and one
            // written at 09:53 is not.
            if (file.LastWriteTime < (lastScanTime - cushion))
            {
                isGoodFile = false;
            }
            return isGoodFile;
        }

        /// <summary>
        /// Writes the last time this timer ran to the specified recovery file
        /// </summary>
        private void WriteLastScanTime()
        {
            using (StreamWriter sw = File.CreateText(Toolbox.GetFilePath(recoveryFile)))
            {
                // The value is written with the current culture, so the file should be read back
                // under the same culture.
                sw.WriteLine(lastScanTime.ToString());
            }
        }
    }
}
