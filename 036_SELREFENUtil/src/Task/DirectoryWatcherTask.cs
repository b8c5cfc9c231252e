/*
 * Base for tasks that watch one directory for files whose names match a regular expression. It
 * stores the path and the compiled pattern, and lets subscribers register a FileEvent handler.
 * Derived tasks raise that handler through OnFilesChanged with the lists of new, changed and
 * deleted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;


using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using SELREFEN.Util.Timers;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// Directory Monitoring Task.
    /// </summary>
    /// <remarks>
    /// Derived type are responsible for implementing the desired policy for finding and processing matching files.
    /// </remarks>
    public abstract class DirectoryWatcherTask : AbstractTask
    {

        public delegate void FileEvent(IEnumerable<string> newFiles, IEnumerable<string>  changedFiles, IEnumerable<string>  deletedFiles);


        protected string path;
        protected Regex fileRegEx;

        public DirectoryWatcherTask(string path, string regEx) {
            this.path = path;
            // A null or invalid pattern throws here, so a task is never built with an unusable
            // regex.
            this.fileRegEx = new Regex(regEx);

            this.SetDetails(string.Format("DirectoryWatcherTask({0}, {1})", path, regEx));
        }
        public new string Path { get { return this.path; } }
        public Regex FileRegEx { get { return this.fileRegEx; } }


        private FileEvent fileEvents;
        public event FileEvent FilesChanged
        {
            // Subscribes without a lock. It combines the handler onto a snapshot and publishes the
            // result with CompareExchange, retrying if another thread changed the field in the
            // meantime, so concurrent adds are not lost.
            add { 
                FileEvent oldValue, newValue;
                do
                {
                    oldValue = this.fileEvents;
                    newValue = (FileEvent)Delegate.Combine(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.fileEvents, newValue, oldValue));
                
            }
            remove {
                FileEvent oldValue, newValue;
                do
                {
                    oldValue = this.fileEvents;
                    newValue = (FileEvent)Delegate.Remove(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.fileEvents, newValue, oldValue)); 
            }
        }

        protected void OnFilesChanged( IEnumerable<string> newFiles, 
            IEnumerable<string> changedFiles, 
            IEnumerable<string> deletedFiles)
        {
            // Copying the field first means a concurrent remove cannot null it between the check
            // and the call.
            FileEvent eventHandlers = this.fileEvents;
            if (eventHandlers != null) eventHandlers(newFiles, changedFiles, deletedFiles);
        }
    }
}
