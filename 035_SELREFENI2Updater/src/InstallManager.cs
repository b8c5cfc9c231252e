using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SELREFEN.I2.Updater;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    public class InstallManager
    {
        /// <summary>
        /// Upper limit on retries while the folder content stays unchanged.
        /// </summary>
        public const int MaximumRetriesWithoutDirectoryChange = 10;

        /// <summary>
        /// Read the updates folder and figure out what needs to be applied
        /// </summary>
        /// <param name="ignoreNeeds">True to ignore the check to see the install is needed</param>
        /// <returns>A list of installs that are needed</returns>
        private static DisposableList<Install> FindNeededUpdates(bool ignoreNeeds)
        {
            // Can't do anything without the folder
            if (!Directory.Exists(Configure.UpgradesFolder))
                return null;

            DisposableList<Install> installs = new DisposableList<Install>();
            try
            {
                var upgradeFiles = Directory.GetFiles(Configure.UpgradesFolder, "*.zip");

                // Each Install opens its zip, so every path out of this loop must dispose installs
                // not returned.
                foreach (var install in upgradeFiles.Select(file => new Install(file)))
                {
                    try
                    {
                        // If we don't find that we need the update, delete it
                        if (!ignoreNeeds && !install.IsNeeded())
                        {
                            // Packages that are no longer needed are removed from disk as well,
                            // unless ignoreNeeds is set.
                            install.Delete();
                            install.Dispose();
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        // Not yet in the list, so it has to be disposed here before rethrowing.
                        install.Dispose();
                        throw;
                    }

                    installs.Add(install);
                }
            }
            catch (Exception)
            {
                installs.Dispose();
                throw;
            }

            return installs;
        }

        /// <summary>
        /// Read the updates folder and figure out what needs to be applied
        /// </summary>
        /// <returns>A list of installs that are needed</returns>
        public static DisposableList<Install> FindUpdates(bool usingForce)
        {
            DisposableList<Install> updates = FindNeededUpdates(usingForce);
            try
            {
                if (updates == null || updates.Count == 0) return updates;

                // Unless we are forcing the upgrade, drop all the updates that should not be applied
                if (!usingForce)
                {
                    // IsNeeded is checked again because FindNeededUpdates skips that check when
                    // usingForce is true; here it is false, so the repeat is harmless.
                    var nonready = (from u in updates where (!u.IsNeeded() || !u.IsReady()) select u).ToList();
                    foreach (var item in nonready)
                    {
                        // DisposableList.Remove disposes the removed packages, so their zips do not remain open.
                        updates.Remove(item);
                    }
                }
            }
            catch (Exception)
            {
                if (updates != null) updates.Dispose();
                throw;
            }
            return updates;
        }

        /// <summary>
        /// Read the updates folder and figure out what needs to be applied
        /// </summary>
        /// <param name="usingForce">True used to force an upgrade</param>
        /// <param name="targetRelease">name of the target release (file name without the .zip) to check for upgradinbg</param>
        /// <returns>A list of installs that are needed</returns>
        public static DisposableList<Install> FindUpdates(bool usingForce, string targetRelease)
        {
            // Can't do anything without the folder
            if (!Directory.Exists(Configure.UpgradesFolder))
                return null;

            string fileName = Path.Combine(Configure.UpgradesFolder, targetRelease + ".zip");

            if (File.Exists(fileName))
            {
                var update = new Install(fileName);
                // Force returns the package alone with no need, readiness or dependency checks.
                if (usingForce)
                    return new DisposableList<Install>(new[] { update });

                try
                {
                    if (update.IsNeeded())
                    {
                        if (update.IsReady())
                            return new DisposableList<Install>(new[] { update });
                        else
                        {
                            var updates = FindNeededUpdates(false);
                            try
                            {
                                // FindNeeded already excludes the target's own instance, so the
                                // target comes back in the list as the last item.
                                var needed = update.FindNeeded(updates);
                                // No update needed if NULL returned
                                if (needed == null || needed.Count == 0)
                                {
                                    updates.Dispose();
                                    update.Dispose();
                                    return null;
                                }

                                // Make sure to only dispose what we didn't use
                                var torelease = from u in updates where !needed.Contains(u) select u;
                                foreach (var item in torelease)
                                {
                                    item.Dispose();
                                }

                                // Remove any that are not ready
                                var nonready = (from u in needed where (!u.IsReady()) select u).ToList();
                                foreach (var item in nonready)
                                {
                                    needed.Remove(item);
                                    item.Dispose();
                                }

                                return new DisposableList<Install>(needed.ToArray());
                            }
                            catch (Exception)
                            {
                                updates.Dispose();
                                throw;
                            }
                        }
                    }
                    else
                    {
                        update.Dispose();
                        return null;
                    }
                }
                catch (Exception)
                {
                    update.Dispose();
                    throw;
                }
            }
            else
                return null;
        }
        
        /// <summary>
        /// Install the update
        /// </summary>
        /// <param name="update">Update to install</param>
        /// <param name="inProgress">argument used if we are continuing after a reboot</param>
        /// <returns></returns>
        public static InstallResult InstallUpdate(Install update, bool inProgress)
        {
            try
            {
                // The update is disposed whether Apply returns or throws.
                using (update)
                {
                    return update.Apply(inProgress);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes Failure, so callers never see an exception from here.
                Log.Error("Error applying install '{0}': {1}", update.Name, ex.ToString());
            }
            return InstallResult.Failure;
        }
    }
}
