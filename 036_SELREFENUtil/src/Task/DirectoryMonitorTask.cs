/*
 * Turns FileSystemWatcher notifications for one directory and filter into four events, each
 * passing the affected file's full path. The watcher is configured in the constructor but raises
 * nothing until Start enables it. Stop disables and disposes it, so an instance watches for one
 * Start/Stop cycle only.
 */
using System.IO;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// Example code on how to write an I-Task.
    /// </summary>
    [System.Obsolete("This class has been depreceated.  Use a DirectoryWatcherTask instead.")]
    public class DirectoryMonitorTask : AbstractTask
    {
        public delegate void FileEvent(string fileName);

        public event FileEvent FileCreated;
        public event FileEvent FileChanged;
        public event FileEvent FileDeleted;
        public event FileEvent FileRenamed;

        private FileSystemWatcher watcher;


        public DirectoryMonitorTask(string path, string filter)
        {
            // Create a file watcher that will tell us when a file
            // has been modified.
            watcher = new FileSystemWatcher();
            watcher.Path = Toolbox.GetFilePath(path);
            // Only file-name changes and last-write changes are watched, so a change to
            // attributes, size or security alone raises no Changed event.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            watcher.Filter = filter;
            watcher.Created += new FileSystemEventHandler(watcher_Created);
            watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);
            watcher.Renamed += new RenamedEventHandler(watcher_Renamed);

            // Details record the path as it was given, before it is resolved.
            SetDetails(string.Format("DirectoryMonitorTask({0}, {1})", path, filter));
        }

        public override void Start()
        {
            base.Start();
            watcher.EnableRaisingEvents = true;

            // Send an event that we're Up and running
            SignalStart();
        }


        public override void Stop()
        {
            base.Stop();
            watcher.EnableRaisingEvents = false;
            // Once disposed, the watcher cannot be enabled again.
            watcher.Dispose();

            // Send an event that we're done.
            SignalStop();
        }

        /// <summary>
        /// The watcher raises its handlers on thread pool threads, so subscribers to these events
        /// are called on those threads too.
        /// </summary>
        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            if (FileCreated != null)
            {
                FileCreated(e.FullPath.ToString());
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (FileChanged != null)
            {
                FileChanged(e.FullPath.ToString());
            }
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (FileDeleted != null)
            {
                FileDeleted(e.FullPath.ToString());
            }
        }

        private void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            // FullPath holds the new name; the old path in e.OldFullPath is not passed on.
            if (FileRenamed != null)
            {
                FileRenamed(e.FullPath.ToString());
            }
        }
    }
}
