/*
 * Watches a directory with a FileSystemWatcher and reports files whose names match the regular
 * expression through OnFilesChanged, as created, changed or deleted lists. A watcher error,
 * including a failure to enable it at Start, disables the watcher. With a recovery timer the error
 * starts the timer, and each tick retries until the directory exists; without one the task stops.
 * Event handlers log and signal exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Timers;

namespace SELREFEN.Util.Task {
  public sealed class WFSDirectoryWatcherTask: DirectoryWatcherTask{
    #region member variables
    readonly FileSystemWatcher watcher;
    readonly AbstractTimer recoveryTimer;
    /// <summary>
    /// One shared empty list is passed for every unused category, so receivers must not modify the
    /// lists they get.
    /// </summary>
    readonly List<string> emptyList= new List<string>(); 
    #endregion
    #region constructors
    public WFSDirectoryWatcherTask(string path, string regEx, bool includeSubdirs= false, AbstractTimer recoveryTimer= null) : base(path, regEx) {
      this.recoveryTimer= recoveryTimer;

      watcher= new FileSystemWatcher();
      // Path is left empty when the directory is missing, and TryRestartWatcher fills it in once
      // the directory appears.
      if(System.IO.Directory.Exists(Toolbox.GetFilePath(path)))
        watcher.Path= Toolbox.GetFilePath(path);

      // Only file name and last-write changes are watched, so directory creation, deletion and
      // renames raise no events.
      watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
      watcher.Created += WatcherCreated;
      watcher.Changed += WatcherChanged;
      watcher.Deleted += WatcherDeleted;
      watcher.Renamed += WatcherRenamed;
      watcher.Error += WatcherError;
      watcher.IncludeSubdirectories= includeSubdirs;

      if(recoveryTimer!= null)
        recoveryTimer.Elapsed+= (a,b)=> TryRestartWatcher();

      SetDetails(string.Format("WFSDirectoryWatcherTask({0}, {1})", path, regEx));
    }
    #endregion
    #region actor methods
    public override void Start(){
      base.Start();
      SignalStart();
      try{
        watcher.EnableRaisingEvents= true;
      }catch(Exception e){
        watcher.EnableRaisingEvents= false;
        HandleWatcherError(e);
      }
    }

    public override void Stop(){
      base.Stop();
      watcher.EnableRaisingEvents= false;
      watcher.Dispose();
      SignalStop();
    }
    #endregion
    #region private methods
    private void TryRestartWatcher(){
      var filepath= Toolbox.GetFilePath(path);
      if(System.IO.Directory.Exists(filepath)){
        // Path is set here only when the constructor could not set it, and the timer stops after
        // the first successful restart.
        if(watcher.Path== "") watcher.Path= filepath;
        watcher.EnableRaisingEvents= true;
        Log.Info("Watcher for files {0} in {1} restarted", FileRegEx.ToString(), watcher.Path);
        recoveryTimer.Stop();
      }
    }

    private void WatcherCreated(object sender, System.IO.FileSystemEventArgs e){
      try{		
        if(FileRegEx.IsMatch(e.Name)){				
          OnFilesChanged(new List<string>{e.FullPath}, emptyList, emptyList);
        }
      }catch(Exception ex){
        Log.Error(string.Format("Unhandled Exception: {0}",ex));
        SignalException(ex);
      }
    }
    private void WatcherChanged(object sender, System.IO.FileSystemEventArgs e){
      try{
        if(FileRegEx.IsMatch(e.Name)){
          OnFilesChanged(emptyList, new List<string>{e.FullPath}, emptyList);
        }
      }catch(Exception ex){
        Log.Error(string.Format("Unhandled Exception: {0}",ex));
        SignalException(ex);
      }
    }
    private void WatcherDeleted(object sender, System.IO.FileSystemEventArgs e){
      try{		
        if(FileRegEx.IsMatch(e.Name)){
          OnFilesChanged(emptyList, emptyList, new List<string>{e.FullPath});
        }
      }catch(Exception ex){
        Log.Error(string.Format("Unhandled Exception: {0}",ex));
        SignalException(ex);
      }
    }
    private void WatcherRenamed(object sender, System.IO.RenamedEventArgs e){		
      try{
        // A rename is split by which names match. With a pattern matching .xml, renaming a.tmp to
        // a.xml reports only an addition, and renaming a.xml to a.tmp reports only a deletion.
        if(FileRegEx.IsMatch(e.Name) || FileRegEx.IsMatch(e.OldName)){
          var added= new List<string>();
          var deleted= new List<string>();
          if(FileRegEx.IsMatch(e.Name)){added.Add(e.FullPath);}
          if(FileRegEx.IsMatch(e.OldName)){deleted.Add(e.OldFullPath);}
          OnFilesChanged(added, emptyList, deleted);
        }
      }catch(Exception ex){
        Log.Error(string.Format("Unhandled Exception: {0}",ex));
        SignalException(ex);
      }
    }
    
    private void WatcherError(object sender, ErrorEventArgs e){
      HandleWatcherError(e.GetException());
    }

    private void HandleWatcherError(Exception e){
      Log.Error("Unable to watch for files {0} in {1}. Error description: {2}", FileRegEx.ToString(), path, e);
      if(watcher.EnableRaisingEvents){
				watcher.EnableRaisingEvents= false;
			}
      if(recoveryTimer!= null){
        recoveryTimer.Start();
        return;
      }
      // Without a recovery timer an error is final and the task stops.
      Stop();
    }
    #endregion

  }
}
