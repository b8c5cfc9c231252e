/*
 * Runs one update pass for the I2 service. It reads its arguments and any saved UpdaterState, asks
 * InstallManager for pending installs, applies them in order and reboots the machine when an
 * install requires it. It works with its caller through named kernel events opened by GetEvent.
 * When an event is missing, the program starts or leaves the TWCI2Service itself instead.
 * UpdaterState is passed to every step and saved before each install. A run started after a reboot
 * with the continue flag therefore picks up the release, the force setting, and the lists of
 * installs already worked on or still in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Holds the whole updater as static members. The only data they share is the UpdaterState that
    /// Main passes to GetInstalls and ProcessInstalls.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Access mask passed to OpenEvent so that the returned handle can be used both to wait on
        /// the event and to Set it.
        /// </summary>
        private const uint EVENT_ALL_ACCESS = 0x001F0003;

        /// <summary>
        /// Win32 OpenEvent opens an existing named event only and returns IntPtr.Zero if it cannot,
        /// which GetEvent turns into null.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        /// <summary>
        /// Returns a ManualResetEvent bound to an existing named event, or null when the name is
        /// null or empty or the event cannot be opened. Every caller checks for null and then falls
        /// back to handling the service itself.
        /// </summary>
        private static ManualResetEvent GetEvent(string name)
        {
            ManualResetEvent e = null;

            if (!String.IsNullOrEmpty(name))
            {
                IntPtr handle = OpenEvent(EVENT_ALL_ACCESS, false, name);

                if (handle != IntPtr.Zero)
                    e = new ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, true) };
            }

            return e;
        }

        /// <summary>
        /// Expects args[0], which may be any value; "pause" adds console logging and a key wait at
        /// the end. Then come an optional release name, a continue flag read with bool.Parse, and
        /// "force". A third argument that is not a bool throws and lands in the catch block.
        /// </summary>
        static void Main(string[] args)
        {
            // Add the file based log handler
            Log.AddHandler(new LogFileLogHandler(Path.Combine(Configure.RootPath, "Logs/SELREFEN.Updater"), "log", 24, 10));

            // Set the logging level
            Log.SetLogLevel(Log.EntryType.Info);

            bool pauseForDebug = false;
            UpdaterState state = new UpdaterState();
            // Starts as true so that an exception thrown before the install list is known still
            // makes the catch block try to restart the service.
            bool i2ServiceStopped = true;

            try
            {
                #region Args

                if (args.Length < 1)
                {
                    Log.Error("Invalid args");

                    Console.WriteLine("Invalid args");
                    return;
                }

                pauseForDebug = args[0] == "pause";
                if (pauseForDebug)
                {
                    // When debugging (pause arg was passed), also add console logging
                    Log.AddHandler(new ConsoleLogHandler());
                }

                // Any of these may be null when the named event does not exist; each later use
                // checks for that.
                ManualResetEvent installStopped = GetEvent("I2Install");
                ManualResetEvent installStoppedNoStop = GetEvent("I2InstallNoStop");
                ManualResetEvent noInstallPerformed = GetEvent("I2NoInstall");

                string releaseToUpdate = string.Empty;
                bool continueRunning = false;
                bool forceArg = false;
                // Arguments are read by position, and anything past index 3 is ignored.
                for (int i = 1; i < args.Length; i++)
                {
                    switch (i)
                    {
                        case 1:
                            releaseToUpdate = args[i];
                            break;
                        case 2:
                            continueRunning = bool.Parse(args[i]);
                            break;
                        case 3:
                            forceArg = ("force" == args[i]);
                            break;
                    }
                }

                #endregion

                #region Initial Checks

                // After a reboot, the saved release and force setting are reused. The run gives up
                // once RebootCount goes above 10, so a failing install cannot cause endless
                // reboots.
                if (continueRunning)
                {
                    // Attempt to get the state from the file
                    if (state.Load() && state.RebootCount <= 10)
                    {
                        Log.Info("Continuing with install");

                        // Continue reading the state
                        releaseToUpdate = state.ReleaseName;

                        // Force stays on if either the saved state or this run's argument allows
                        // it, and the combined value is written back into the state.
                        forceArg = state.ForceAllowed = state.ForceAllowed || forceArg;

                        // OK to continue
                    }
                    else
                    {
                        Log.Info(state.RebootCount > 10 ? "Too many reboots - not continuing the install" : "No install to continue");

                        // Nothing to continue
                        if (noInstallPerformed != null)
                            noInstallPerformed.Set();
                        else
                            StartI2Service();

                        state.Clear();

                        return;
                    }
                }
                else
                {
                    state.ForceAllowed = forceArg;

                    if (!forceArg)
                    {
                        var snapshot = FolderSnapshot.Load(Configure.UpgradesFolder);
                        // Without force, an unchanged upgrades folder lets the run skip the
                        // search. Counter is post-incremented: with Counter 10 the test sees 10 >=
                        // 10, Counter becomes 11, and 11 % 10 != 0, so the search is skipped. With
                        // Counter 19 it becomes 20 and the search runs. While Counter is below 10,
                        // the search always runs.
                        if (snapshot != null && snapshot.IsUpToDate())
                        {
                            // Check every 10 times
                            if (snapshot.Counter++ >= 10 && (snapshot.Counter % 10) != 0)
                            {
                                state.Clear();
                                Log.Info("No install needed (per folder snapshot)");

                                if (noInstallPerformed != null)
                                    noInstallPerformed.Set();
                                else
                                    StartI2Service();

                                return;
                            }
                        }
                        else
                        {
                            // Records a new snapshot of the *.zip files when none exists or it is
                            // out of date, and the search below still runs.
                            FolderSnapshot.Create(Configure.UpgradesFolder, "*.zip");
                        }
                    }
                }

                #endregion

                // Searches for the release saved in the state when continuing, or for args[1]
                // otherwise; an empty name means any release.
                var installs = GetInstalls(state, releaseToUpdate);

                if (installs == null || installs.Count == 0)
                {
                    state.Clear();

                    Log.Info("No install needed");

                    if (noInstallPerformed != null)
                        noInstallPerformed.Set();
                    else
                        StartI2Service();

                    return;
                }

                // Faster if none of them need a stop
                i2ServiceStopped = installs.Exists(i => i.Manifest.StopClient == true);

                // Stop the I2Service (if we need to)
                if (i2ServiceStopped)
                {
                    // The service is stopped only when some install's manifest sets StopClient.
                    // The stop is requested by setting the I2Install event, and this process only
                    // waits for it. Without that event nothing is stopped, but the flag stays
                    // true, so the service is still started at the end.
                    if (installStopped != null)
                    {
                        Log.Info("Stopping I2Service");

                        installStopped.Set();

                        // If waiting fails, the run is abandoned: the state is cleared and the
                        // service is started again.
                        if (!WaitForI2ServiceToStop())
                        {
                            state.Clear();

                            if (noInstallPerformed != null)
                                noInstallPerformed.Set();
                            StartI2Service();
                            return;
                        }
                    }
                    else
                        Log.Info("Not stopping I2Service");
                }
                else if (installStoppedNoStop != null)
                    installStoppedNoStop.Set();

                // Loop till all the installs are processed (or install is pending)
                bool keepProcessing = true;
                // Set when ProcessInstalls started a reboot, which suppresses the service restart
                // below.
                bool needRebootRunProgram = false;

                // Each pass installs the current list and then searches again. Names already
                // worked on are filtered out, so the loop ends when a search finds nothing new or
                // a reboot has been started.
                while (keepProcessing)
                {
                    keepProcessing = ProcessInstalls(installs, state, releaseToUpdate);

                    if (!keepProcessing)
                    {
                        Log.Info("ProcessInstalls returned false");

                        needRebootRunProgram = true;
                        break;
                    }

                    installs = GetInstalls(state, releaseToUpdate);

                    if (installs == null || installs.Count == 0)
                    {
                        Log.Info("No more installs");

                        state.Clear();
                        break;
                    }
                }

                if (noInstallPerformed != null)
                    noInstallPerformed.Set();

                // Restart the I2Service if we stopped it
                if (i2ServiceStopped && !needRebootRunProgram)
                    StartI2Service();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error updating I2Service: '{0}'.", ex.Message);
                Log.Error(msg, ex);
                Console.WriteLine(msg);
                Console.WriteLine(ex.ToString());

                // Delete the folder snapshot
                try
                { 
                    // Deleting the snapshot means the next run finds no snapshot and performs a
                    // full search instead of skipping.
                    FolderSnapshot.Delete(Configure.UpgradesFolder);

                    state.Clear();
                }
                catch { }

                // Restart the I2Service if we stopped it
                if (i2ServiceStopped)
                    StartI2Service();
            }

            // Let's just keep this around in case we need to debug this process
            if (pauseForDebug)
            {
                Console.Write("Hit any key...");
                Console.ReadKey();
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Finds pending installs for the release, or for any release when releaseName is empty,
        /// and drops names already in state.WorkedOn. Only when that yields nothing and
        /// ForceAllowed is set does it search again in forced mode. state.UsingForce records which
        /// mode produced the returned list, and the result may be null.
        /// </summary>
        static DisposableList<Install> GetInstalls(UpdaterState state, string releaseName)
        {
            state.UsingForce = false;

            DisposableList<Install> installs = String.IsNullOrEmpty(releaseName) ? InstallManager.FindUpdates(state.UsingForce) : InstallManager.FindUpdates(state.UsingForce, releaseName);

            if (installs != null && installs.Count > 0)
            {
                // Remove things we already processed
                RemoveWorkedOn(installs, state.WorkedOn);
            }

            if (installs == null || installs.Count == 0)
            {
                // Try again checking forced installs
                if (state.ForceAllowed)
                {
                    state.UsingForce = true;

                    installs = String.IsNullOrEmpty(releaseName) ? InstallManager.FindUpdates(state.UsingForce) : InstallManager.FindUpdates(state.UsingForce, releaseName);

                    if (installs != null && installs.Count > 0)
                    {
                        // Remove things we already processed
                        RemoveWorkedOn(installs, state.WorkedOn);
                    }
                }
            }

            return installs;
        }

        /// <summary>
        /// Installs each entry in order and disposes the list when done. Returns true when every
        /// entry finished without a reboot. Returns false right after a reboot has been started,
        /// which leaves the remaining entries for the run after the reboot.
        /// </summary>
        static bool ProcessInstalls(DisposableList<Install> installs, UpdaterState state, string releaseName)
        {
            using (installs)
            {
                foreach (var install in installs)
                {
                    Log.Info("Install '{0}' needed", install.Name);

                    state.WorkedOn.Add(install.Name);
                    state.ReleaseName = releaseName;
                    // State is saved before InstallUpdate so that a crash or reboot during the
                    // install still leaves the name in WorkedOn, and the next run skips it.
                    state.Save();  // Mark our work on file
                    // An install that earlier asked for a reboot partway through is run again with
                    // its failures ignored.
                    bool ignoreFailure = state.InProgress.Contains(install.Name);
                    InstallResult result = SELREFEN.I2.Updater.InstallManager.InstallUpdate(install, ignoreFailure);

                    if (result == InstallResult.InProgressRebootNeeded)
                    {
                        // An in-progress install is taken out of WorkedOn so that the next run
                        // retries it, and it is recorded in InProgress so that the retry ignores
                        // failure.
                        state.WorkedOn.Remove(install.Name);
                        state.InProgress.Add(install.Name);
                    }

                    if (result == InstallResult.SuccessWithReboot || result == InstallResult.InProgressRebootNeeded)
                    {
                        Log.Info("ShutdownAndReboot due to install result of {0} for {1}", result, install.Name);

                        // This is the count Main compares against 10 when continuing after a
                        // reboot.
                        state.RebootCount++;
                        state.Save();
                        Shutdown.ShutdownAndReboot();
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// First polls every 2 seconds while the service is in a state other than Stopped, Paused,
        /// Running or StartPending. If it is then Stopped or Paused, it calls Start and retries
        /// every 2 seconds on error until Start succeeds or the status becomes StartPending or
        /// Running. Other errors are logged and not rethrown.
        /// </summary>
        static void StartI2Service()
        {
            try
            {
                Log.Debug("Starting I2Service");

                ServiceController ctrl = new ServiceController("TWCI2Service");

                while (ctrl.Status != ServiceControllerStatus.Stopped &&
                    ctrl.Status != ServiceControllerStatus.Paused &&
                    ctrl.Status != ServiceControllerStatus.Running &&
                    ctrl.Status != ServiceControllerStatus.StartPending)
                {
                    Log.Debug("Waiting for I2Service to leave '{0}'", ctrl.Status.ToString());
                    Thread.Sleep(2000);
                    ctrl.Refresh();
                }

                if (ctrl.Status == ServiceControllerStatus.Stopped ||
                    ctrl.Status == ServiceControllerStatus.Paused)
                {
                    while (ctrl.Status != ServiceControllerStatus.StartPending &&
                        ctrl.Status != ServiceControllerStatus.Running)
                    {
                        try
                        {
                            ctrl.Start();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Error starting I2Service: '{0}'.", ex.Message), ex);
                            Log.Error("Will retry starting I2Service in 2 seconds");

                            // Sleep till ready to try and restart it
                            Thread.Sleep(2000);

                            ctrl.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Just log it
                Log.Error(string.Format("Error starting I2Service: '{0}'.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Polls every 2 seconds, with no time limit, until the service reports Stopped. It returns
        /// false only when querying the service throws, for example when no service of that name
        /// exists.
        /// </summary>
        static bool WaitForI2ServiceToStop()
        {
            try
            {
                Log.Debug("Waiting for I2Service to Stop");

                ServiceController ctrl = new ServiceController("TWCI2Service");

                while (ctrl.Status != ServiceControllerStatus.Stopped)
                {
                    Log.Debug("Waiting for I2Service to leave '{0}'", ctrl.Status.ToString());
                    Thread.Sleep(2000);
                    ctrl.Refresh();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Just log it
                Log.Error(string.Format("Error Waiting for I2Service to Stop: '{0}'.", ex.Message), ex);

                return false;
            }
        }

        /// <summary>
        /// Removes from installs every entry whose Name is in workedOn, and leaves a null list
        /// untouched. Matches are collected first so that the list is not changed while the Where
        /// query is still enumerating it.
        /// </summary>
        static void RemoveWorkedOn(DisposableList<Install> installs, IList<string> workedOn)
        {
            if (installs == null) return;

            List<Install> ignore = new List<Install>();

            foreach (var inst in installs.Where(i => workedOn.Contains(i.Name)))
            {
                // We are already installing this
                Log.Debug(String.Format("Skipping '{0}' already attempted to install", inst.Name));

                ignore.Add(inst);
            }

            foreach (var inst in ignore)
            {
                // Remove those to ignore
                installs.Remove(inst);
            }
        }
    }
}
