/*
 * Chooses which package zips in the Upgrades folder to apply and runs one of them. It either scans
 * every zip, or looks at a single named release together with the chain of packages it depends on.
 * The lists it returns are DisposableLists of open Install objects, so the caller owns their zip
 * handles. On an exception, the instances opened so far are disposed before rethrowing.
 * InstallUpdate applies and disposes one package and turns any exception into Failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    public class InstallManager
    {
        public const int MaximumRetriesWithoutDirectoryChange = 10;

        /// <summary>
        /// Opens every *.zip in Upgrades and returns null when the folder is missing. Unless
        /// ignoreNeeds is set, packages the catalog shows as unneeded are deleted from disk and
        /// closed. When opening or checking any package throws, that package and all packages kept
        /// so far are disposed before rethrowing.
        /// </summary>
        private static DisposableList<Install> FindNeededUpdates(bool ignoreNeeds)
        {
            if (!Directory.Exists(Configure.UpgradesFolder))
                return null;

            DisposableList<Install> updates = new DisposableList<Install>();
            try
            {
                string[] files = Directory.GetFiles(Configure.UpgradesFolder, "*.zip");
                foreach (var update in files.Select(file => new Install(file)))
                {
                    try
                    {
                        if (!ignoreNeeds && !update.IsNeeded())
                        {
                            update.Delete();
                            update.Dispose();
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        update.Dispose();
                        throw;
                    }

                    updates.Add(update);
                }
            }
            catch (Exception) 
            {
                updates.Dispose();
                throw;
            }

            return updates;
        }

        /// <summary>
        /// With force, every zip is returned without any check or deletion. Otherwise packages that
        /// are not needed or not ready are removed from the returned list.
        /// </summary>
        public static DisposableList<Install> FindUpdates(bool usingForce)
        {
            var updates = FindNeededUpdates(usingForce);
            try
            {
                if (updates == null || updates.Count == 0)
                    return updates;

                if(!usingForce)
                {
                    var notReady = updates.Where(update => !update.IsNeeded() || !update.IsReady()).ToList();
                    foreach (Install update in notReady)
                        updates.Remove(update);
                }
            }
            catch (Exception)
            {
                if (updates != null)
                    updates.Dispose();
                throw;
            }

            return updates;
        }

        /// <summary>
        /// targetRelease is the zip's file name without ".zip"; null is returned when the folder or
        /// file is missing, or when the package is not needed. With force, only that package is
        /// returned, with no checks. A ready package is returned alone. Otherwise its dependency
        /// chain is built from all needed packages, packages outside the chain are disposed, and
        /// packages in the chain that are not ready are dropped.
        /// </summary>
        public static DisposableList<Install> FindUpdates(bool usingForce, string targetRelease)
        {
            if (!Directory.Exists(Configure.UpgradesFolder))
                return null;

            string filePath = Path.Combine(Configure.UpgradesFolder, targetRelease + ".zip");
            if (File.Exists(filePath))
            {
                Install update = new Install(filePath);
                if (usingForce)
                    return new DisposableList<Install>(new[] { update });

                try
                {
                    if (update.IsNeeded())
                    {
                        if (update.IsReady())
                            return new DisposableList<Install>(new[] { update });

                        DisposableList<Install> updates = FindNeededUpdates(false);
                        try
                        {
                            // The list is in install order, dependencies first and the target
                            // last, as FindNeeded builds it.
                            List<Install> needed = update.FindNeeded(updates);
                            if (needed == null || needed.Count == 0)
                            {
                                updates.Dispose();
                                update.Dispose();
                                return null;
                            }

                            // Clean up updates that are not needed
                            foreach (Install clean in updates.Where(upt => !needed.Contains(upt)))
                                clean.Dispose();

                            if (!usingForce)
                            {
                                var notReady = needed.Where(upd => !upd.IsReady()).ToList();

                                // Check every install is ready to be installed
                                foreach (Install notReadyUpdate in notReady)
                                {
                                    needed.Remove(notReadyUpdate);
                                    notReadyUpdate.Dispose();
                                }
                            }

                            return new DisposableList<Install>(needed.ToArray());
                        }
                        catch (Exception)
                        {
                            updates.Dispose();
                            throw;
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

            return null;
        }

        /// <summary>
        /// The using block disposes the package whether Apply returns or throws; an exception is
        /// logged with the package name and reported as Failure.
        /// </summary>
        public static InstallResult InstallUpdate(Install update, bool inProgress)
        {
            try
            {
                using (update)
                {
                    return update.Apply(inProgress);
                }
            }
            catch (Exception err)
            {
                Log.Error("Error applying install '{0}': {1}", update.Name, err.ToString());
            }

            return InstallResult.Failure;
        }
    }
}
