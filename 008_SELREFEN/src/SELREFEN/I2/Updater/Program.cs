/*
 * Runs one update pass for the I2 service. It decides whether installs are needed, asks the
 * service to stop when an install requires it, and applies installs until none are left or one
 * needs a reboot. Afterwards it lets the service run again. Arguments are positional: "pause" or
 * anything else, then an optional release name, a continuing flag parsed as bool, and "force".
 * UpdaterState persists across reboots the release, the installs tried and in progress, the reboot
 * count and whether force is allowed. Progress reaches the service through named events when they
 * exist; otherwise the service is started through the service controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SELREFEN.I2.Updater;

using Microsoft.Win32.SafeHandles;
using System.Threading;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    internal class Program
    {
        /// <summary>
        /// Returns null for an empty name as well as for an event that does not exist.
        /// </summary>
        private static EventWaitHandle GetEvent(string name)
        {
            EventWaitHandle result = null;

            if (!string.IsNullOrEmpty(name))
            {
                // Named events are only opened, never created; if the other side has not created
                // them the handle is null and the code falls back to starting the service
                // directly. Under Mono a named event is shared within its process only: the
                // I2Service creates them and runs the Updater in its process.
                EventWaitHandle.TryOpenExisting(name, out result);
            }
            return result;
        }

        private static void Main(string[] args)
        {            
            // Configure.Load runs before the log handler is added, whose folder is built from
            // Configure.RootPath.
            Configure.Load();
            Log.AddHandler(new LogFileLogHandler(Path.Combine(Configure.RootPath, "Logs/SELREFEN.Updater"), "log", 24, 10));
            Log.SetLogLevel(Log.EntryType.Debug);
            bool pause = false;
            UpdaterState state = new UpdaterState();
            // Starts true so that an exception before the install list is known still makes the
            // catch block start the service.
            bool shutdownI2 = true;
            EventWaitHandle stopCheckingEvent = null;
            try
            {if (args.Length < 1)
                {
                    SELREFEN.Util.Logging.Log.Error("Invalid args");
                    Console.WriteLine("Invalid args");
                    return;
                }
                pause = (args[0] == "pause");
                if (pause)
                    Log.AddHandler(new ConsoleLogHandler());
                EventWaitHandle I2InstallEvent = GetEvent("I2Install");
                EventWaitHandle I2InstallNoStopEvent = GetEvent("I2InstallNoStop");
                stopCheckingEvent = GetEvent("I2NoInstall");

                string releaseName = string.Empty;
                bool continuing = false;
                bool force = false;

                // Position decides meaning: index 1 is the release name, 2 the continuing flag and
                // 3 the force word; further arguments are ignored. A value other than true or
                // false at index 2 makes bool.Parse throw, which ends in the catch block.
                for (int i = 1; i < args.Length; ++i)
                {
                    switch( i )
                    {
                        case 1:
                            releaseName = args[i];
                            break;
                        case 2:
                            continuing = bool.Parse(args[i]);
                            break;
                        case 3:
                            force = args[i] == "force";
                            break;
                        default:
                            break;
                    }
                }
                if( continuing )
                {
                    // A continuing run needs saved state and at most 10 recorded reboots. With no
                    // state, or with 11 or more reboots, the service is released and the state
                    // cleared.
                    if(! state.Load() || state.RebootCount > 10 )
                    {
                        Log.Info(state.RebootCount > 10 ? "Too many reboots - not continuing the install" : "No install to continue");
                        if (null != stopCheckingEvent)
                            stopCheckingEvent.Set();
                        else
                            StartI2Service();
                        state.Clear();
                        return;
                    }
                    Log.Info("Continuing with install");
                    releaseName = state.ReleaseName;
                    // Force stays allowed once any run allowed it, and the saved release name
                    // replaces the argument.
                    force = state.ForceAllowed = force || state.ForceAllowed;
                }
                else
                {
                    state.ForceAllowed = force;
                    if (!force)
                    {
                        // Checked only when not forced. An up-to-date snapshot can skip the
                        // install search; otherwise a fresh snapshot of the zip files is written
                        // for the next run.
                        FolderSnapshot snapshot = FolderSnapshot.Load(Configure.UpgradesFolder);
                        if (null != snapshot && snapshot.IsUpToDate())
                        {
                            // Counter++ reads the old value, then stores old+1, which saves the
                            // snapshot. The search is skipped only when old is 10 or more and the
                            // new value is not a multiple of ten. Old 9 gives 10 and searches, old
                            // 10 gives 11 and skips, old 19 gives 20 and searches. So the first
                            // ten up-to-date runs, and every tenth after that, still look for
                            // installs.
                            if (snapshot.Counter++ >= 10 && 0 != (snapshot.Counter%10))
                            {
                                state.Clear();
                                Log.Info("No install needed (per folder snapshot)");
                                if (null != stopCheckingEvent)
                                    stopCheckingEvent.Set();
                                else
                                    StartI2Service();
                                return;
                            }
                        }
                        else
                            FolderSnapshot.Create(Configure.UpgradesFolder, "*.zip");
                    }
                }
                DisposableList<Install> installs = GetInstalls(state, releaseName);
                if (null == installs || installs.Count == 0)
                {
                    state.Clear();
                    Log.Info("No install needed");
                    if (null != stopCheckingEvent)
                        stopCheckingEvent.Set();
                    else
                        StartI2Service();
                        
                    return;
                }
                // The service is stopped only if at least one install's manifest asks for it.
                // Otherwise I2InstallNoStop tells the service that installs proceed while it runs.
                shutdownI2 = installs.Exists(i => i.Manifest.StopClient);
                if (shutdownI2)
                {
                    if (null != I2InstallEvent)
                    {
                        Log.Info("Stopping I2Service");
                        I2InstallEvent.Set();

                        // If the stop cannot be confirmed, the state is dropped and the service is
                        // started directly, even after I2NoInstall was set.
                        if (!WaitForI2ServiceToStop())
                        {
                            state.Clear();
                            if (null != stopCheckingEvent)
                                stopCheckingEvent.Set();

                            StartI2Service();
                            
                            return;
                        }
                    }
                    else
                        Log.Info("Not stopping I2Service");
                }
                else if (null != I2InstallNoStopEvent)
                    I2InstallNoStopEvent.Set();
                // Each pass installs the current list. A false result means a reboot was started,
                // so the loop ends and the service is not started. After a full pass the search is
                // repeated with names in WorkedOn dropped, so the loop ends once nothing new is
                // found.
                bool restart = true;
                bool rebooting = false;
                while (restart)
                {
                    restart = ProcessInstalls(installs, state, releaseName);
                    if (!restart)
                    {
                        Log.Info("ProcessInstalls returned false");
                        rebooting = true;
                        break;
                    }
                    installs = GetInstalls(state, releaseName);
                    if (null == installs || installs.Count == 0)
                    {
                        Log.Info("No more installs");
                        state.Clear();
                        break;
                    }
                }
                if (null != stopCheckingEvent)
                    stopCheckingEvent.Set();

                if (shutdownI2 && !rebooting)
                    StartI2Service();
            }
            catch (Exception ex)
            {
                // The snapshot is deleted so the next run cannot skip the search on an unchanged
                // folder. Errors during this cleanup are swallowed so the service is still
                // released.
                string failure = string.Format("Error updating I2Service: '{0}'.", ex.Message);
                Log.Error(failure, ex);

                Console.WriteLine(failure);
                Console.WriteLine(ex.ToString());
                try
                {
                    FolderSnapshot.Delete(Configure.UpgradesFolder);
                    state.Clear();
                }
                catch
                {
                }
                if (null != stopCheckingEvent)
                    stopCheckingEvent.Set();
                if (shutdownI2)
                    StartI2Service();
            }
            // With "pause", which also added console logging, the window stays open until a key is
            // pressed.
            if (pause)
            {
                Console.Write("Hit any key...");
                Console.ReadKey();
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// UsingForce is reset on every call. A normal search runs first, limited to releaseName
        /// when one is given, and already tried installs are removed. Only if nothing is left and
        /// force is allowed is the search repeated with force.
        /// </summary>
        private static DisposableList<Install> GetInstalls(UpdaterState state, string releaseName)
        {
            state.UsingForce = false;
            DisposableList<Install> installs = string.IsNullOrEmpty(releaseName) ? InstallManager.FindUpdates(state.UsingForce) : InstallManager.FindUpdates(state.UsingForce, releaseName);
            if (null != installs && installs.Count > 0)
                RemoveWorkedOn(installs, state.WorkedOn);
            if( null == installs || installs.Count == 0 )
            {
                if (state.ForceAllowed)
                {
                    state.UsingForce = true;
                    installs = string.IsNullOrEmpty(releaseName) ? InstallManager.FindUpdates(state.UsingForce) : InstallManager.FindUpdates(state.UsingForce, releaseName);
                    if (null != installs && installs.Count > 0)
                        RemoveWorkedOn(installs, state.WorkedOn);
                }
            }
            return installs;
        }

        /// <summary>
        /// The list is disposed here, so the caller searches again before another pass.
        /// </summary>
        private static bool ProcessInstalls(DisposableList<Install> installs, UpdaterState state, string releaseName)
        {
            using (installs)
            {
                foreach (Install install in installs)
                {
                    Log.Info("Install '{0}' needed", install.Name);
                    // The name is saved as tried before the install runs, so a run continuing
                    // after a reboot or crash does not attempt it again.
                    state.WorkedOn.Add(install.Name);
                    state.ReleaseName = releaseName;
                    state.Save();
                    bool inProgress = state.InProgress.Contains(install.Name);
                    InstallResult result = InstallManager.InstallUpdate(install, inProgress);
                    // An install that needs a reboot partway through leaves WorkedOn and moves to
                    // InProgress. After the reboot it is found again and resumed with inProgress
                    // true.
                    if (result == InstallResult.InProgressRebootNeeded)
                    {
                        state.WorkedOn.Remove(install.Name);
                        state.InProgress.Add(install.Name);
                    }

                    if (result == InstallResult.SuccessWithReboot || result == InstallResult.InProgressRebootNeeded)
                    {
                        Log.Info("ShutdownAndReboot due to install result of {0} for {1}", result, install.Name);

                        // The reboot count is saved before rebooting, and a continuing run gives
                        // up once it exceeds 10.
                        state.RebootCount = state.RebootCount + 1;
                        state.Save();
                        Shutdown.ShutdownAndReboot();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Errors are logged and not rethrown, since this is also called from Main's catch block.
        /// </summary>
        private static void StartI2Service()
        {
            try
            {
                Log.Debug("Starting I2Service");
                ServiceController control = new ServiceController("TWCI2Service");
                // Polls every 2 seconds while the service is in a transitional state, such as stop
                // or pause pending.
                while (control.Status != ServiceControllerStatus.Stopped &&
                    control.Status != ServiceControllerStatus.Paused &&
                    control.Status != ServiceControllerStatus.Running &&
                    control.Status != ServiceControllerStatus.StartPending)
                {
                    Log.Debug("Waiting for I2Service to leave '{0}'", control.Status.ToString());
                    System.Threading.Thread.Sleep(2000);
                    control.Refresh();
                }
                if (control.Status == ServiceControllerStatus.Stopped || control.Status == ServiceControllerStatus.Paused)
                {
                    // A paused service is continued, a stopped one started. This is retried every
                    // 2 seconds until it succeeds or the status shows running or start pending.
                    while (control.Status != ServiceControllerStatus.Running && control.Status != ServiceControllerStatus.StartPending)
                    {
                        try
                        {
                            if (control.Status == ServiceControllerStatus.Paused)
                                control.Continue();
                            else
                                control.Start();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Error starting I2Service: '{0}'.", ex.Message), ex);
                            Log.Error(string.Format("Will retry starting I2Service in 2 seconds"));
                            System.Threading.Thread.Sleep(2000);
                            control.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error starting I2Service: '{0}'.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Polls every 2 seconds for as long as the service takes to reach Stopped. It returns
        /// false only when querying the service throws.
        /// </summary>
        private static bool WaitForI2ServiceToStop()
        {
            try
            {
                Log.Debug("Waiting for I2Service to Stop");
                ServiceController control = new ServiceController("TWCI2Service");
                while (control.Status != ServiceControllerStatus.Stopped)
                {
                    Log.Debug("Waiting for I2Service to leave '{0}'", control.Status.ToString());
                    System.Threading.Thread.Sleep(2000);
                    control.Refresh();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Error Waiting for I2Service to Stop: '{0}'.", ex.Message), ex);
                return false;
            }
        }

        private static void RemoveWorkedOn(DisposableList<Install> installs, IList<string> workedOn)
        {
            if (null == installs)
                return;
            List<Install> alreadyTried = new List<Install>();
            // Matching installs are collected first and removed afterwards, so the list is not
            // changed while Where is enumerating it.
            foreach (Install installItem in installs.Where(install => workedOn.Contains(install.Name)))
            {
                Log.Debug(string.Format("Skipping '{0}' already attempted to install", installItem.Name));
                alreadyTried.Add(installItem);
            }
            foreach(Install installItem in alreadyTried)
                installs.Remove(installItem);
        }
    }
}
