/*
 * Handles one update package: a zip in the Upgrades folder that holds manifest.xml and a run.ps1
 * PowerShell script. The manifest is copied out of the zip to "<zip>.manifest" next to it and read
 * only once. IsNeeded, IsReady and FindNeeded compare that manifest with the records kept by
 * InstallCatalog. Apply unpacks the whole zip into a folder under VolatileRoot and runs run.ps1
 * there. It reads the script's $install_result, writes the outcome to the catalog, and deletes the
 * package unless the result is Failure or InProgressRebootNeeded. The zip stays open from
 * construction until Dispose, Delete or Apply closes it, so callers must dispose every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;

using System.IO;
using System.Collections;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.Zip;
using System.Xml.Serialization;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Holds the open zip and the cached manifest for one package file; the file name of the zip is
    /// used both in logs and as the name of its temporary unpack folder.
    /// </summary>
    public class Install : IDisposable
    {
        /// <summary>
        /// Fixed name of the manifest entry inside every package zip.
        /// </summary>
        private const string MANIFEST_FILE = "manifest.xml";
        
        private ZipUtility zip;

        /// <summary>
        /// Filled on the first read of Manifest; the check methods assign it again from Manifest,
        /// which has no effect once it is cached.
        /// </summary>
        private InstallManifest manifest;

        public static Version ParseVersion(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            string[] parts = value.Split(new[] { '.' });

            switch (parts.Length)
            {
                case 0:
                    return new Version(int.Parse(value), 0, 0, 0);
                case 1:
                    return new Version(int.Parse(parts[0]), 0, 0, 0);
                case 2:
                    return new Version(int.Parse(parts[0]), int.Parse(parts[1]), 0, 0);
                case 3:
                    return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), 0);
                case 4:
                    return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                default:
                    throw new ApplicationException("Version string not in correct format");
            }
        }

        public string Name
        {
            get { return Path.GetFileName(zip.ZipFile.Name); }
        }

        /// <summary>
        /// Opens the zip at once; the instance owns that handle until Dispose.
        /// </summary>
        public Install(string FileName)
        {
            zip = new ZipUtility(FileName);
        }

        /// <summary>
        /// The first read extracts with overwrite set, so a stale "&lt;zip&gt;.manifest" left by an
        /// earlier run is replaced by the copy inside the zip; later reads return the cached
        /// object.
        /// </summary>
        public InstallManifest Manifest
        {
            get
            {
                if (manifest == null)
                {
                    string manifestFile = ExtractManifest(true);

                    Log.Info("Reading Update '{0}' manifest '{1}'", this.Name, manifestFile);
                    manifest = SETools.DeserializeObject<InstallManifest>(manifestFile);
                }

                return manifest;
            }
        }

        public void Dispose()
        {
            zip.ZipFile.Close();
        }

        public bool IsNeeded()
        {
            Log.Info("Checking if update '{0}' is needed", this.Name);

            manifest = Manifest;

            InstalledProduct product = InstallCatalog.FindProduct(manifest.Name);
            if (product != null && product.Version == manifest.Version)
            {
                Log.Info("Update '{0}' has already been installed", this.Name);
                return false;
            }

            if (manifest.Updates == null || manifest.Updates.Length == 0)
            {
                product = InstallCatalog.FindProduct(manifest.Name);
                if (product != null && manifest.Version < product.Version)
                {
                    Log.Info("Update '{0}' (or a higher version) has already been installed", this.Name);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies three gates in order: the ApplyDate must have passed. For a patch, the installed
        /// product must be valid and exactly at one of its from-versions. Every Requires entry must
        /// be installed, valid and at least the required version. The first gate that fails logs
        /// the reason and returns false.
        /// </summary>
        public bool IsReady()
        {
            Log.Info("Checking if update '{0}' is ready", this.Name);

            manifest = Manifest;

            if (!manifest.IsTimeToProcess)
            {
                Log.Info("Update does not need to be installed because ApplyDate has not passed");
                return false;
            }

            if (manifest.Updates != null && manifest.Updates.Length > 0)
            {
                InstalledProduct current = InstallCatalog.FindProduct(manifest.Name);

                var update = false;
                if (current != null)
                {
                    foreach (var test in manifest.Updates)
                    {
                        // Each from-version goes through ParseVersion so "1.0" matches an
                        // installed 1.0.0.0.
                        if (current.Valid && current.Version == ParseVersion(test))
                        {
                            update = true;
                            break;
                        }
                    }
                }

                if (!update)
                {
                    Log.Info("Update does not need to be installed because it doesn't apply to the products installed");
                    return false;
                }
            }

            if (manifest.Requires != null)
            {
                foreach (var require in manifest.Requires)
                {
                    InstalledProduct product = InstallCatalog.FindProduct(require.Name);
                    if (product == null || !product.Valid || product.Version < require.Version)
                    {
                        Log.Info("Update can not be installed because it is missing dependency '{0} v{1}'", require.Name, require.VersionString);
                        return false;
                    }
                }
            }

            Log.Debug("Update '{0}' is ready", this.Name);
            return true;
        }

        /// <summary>
        /// Returns the packages to apply, dependencies first and this package last, or null when no
        /// chain reaches an installable state.
        /// </summary>
        public List<Install> FindNeeded(IEnumerable<Install> updates)
        {
            List<Install> needed;

            if (FindNeeded(updates, new List<Install>(), out needed))
                return needed;

            return null;
        }

        /// <summary>
        /// Resolves the packages this one depends on from the given packages and the catalog.
        /// current lists packages already on the path being resolved; meeting one again returns
        /// true with an empty list, which stops cycles and repeats. For example, with 1.0
        /// installed, B (1.1, updates 1.0) and C (1.2, updates 1.1), C finds B at 1.1. B matches
        /// the catalog and yields [B], so C returns [B, C].
        /// </summary>
        private bool FindNeeded(IEnumerable<Install> updates, List<Install> current, out List<Install> needed)
        {
            needed = new List<Install>();

            if (current.Contains(this))
                return true;   // Already checked

            Log.Info("Finding dependent updates for '{0}'", this.Name);

            manifest = Manifest;

            // A full install is skipped as already covered when a higher version of the same
            // product is already on the path; it returns true but adds nothing.
            if (manifest.Updates == null || manifest.Updates.Length == 0)
            {
                foreach (Install upgrade in current)
                {
                    if (manifest.Name.ToLower() == upgrade.Manifest.Name.ToLower() && manifest.Version < upgrade.Manifest.Version)
                        return true;
                }
            }

            // A patch is satisfied either by the installed product sitting at one of its
            // from-versions, or by another package with the same name at exactly a from-version
            // whose own chain resolves. That chain is put ahead of this package.
            if (manifest.Updates != null && manifest.Updates.Length > 0)
            {
                var update = false;

                var currentMatch = InstallCatalog.FindProduct(manifest.Name);
                if (currentMatch != null)
                {
                    foreach (var test in manifest.Updates)
                    {
                        if (currentMatch.Valid && currentMatch.Version == ParseVersion(test))
                        {
                            update = true;
                            break;
                        }
                    }
                }

                foreach (var fromVersion in manifest.Updates)
                {
                    // The loop stops as soon as the catalog or an earlier from-version has
                    // satisfied the patch.
                    if (update)
                        break;

                    var version = ParseVersion(fromVersion);

                    foreach (var upgrade in updates)
                    {
                        if (manifest.Name.ToLower() == upgrade.Manifest.Name.ToLower() && version == upgrade.Manifest.Version)
                        {
                            List<Install> previous;
                            if (upgrade.FindNeeded(updates, current, out previous))
                            {
                                needed.AddRange(previous);
                                update = true;
                                break;
                            }
                        }
                    }
                }

                if (!update)
                {
                    Log.Info("Update '{0}' can not be installed because it doesn't have a version to upgrade from", Name);
                    return false;
                }
            }

            // Each requirement is satisfied by a valid catalog record that has a high enough
            // version (any version when none is given), or else by a package of that name and
            // version that can itself be resolved.
            if (manifest.Requires != null)
            {
                foreach (var require in manifest.Requires)
                {
                    var satisfied = false;

                    var currentMatch = InstallCatalog.FindProduct(require.Name);
                    if (currentMatch != null && currentMatch.Valid && (require.Version == null || currentMatch.Version >= require.Version))
                        satisfied = true;

                    foreach (var update in updates)
                    {
                        if (satisfied)
                            break;

                        // The path handed down includes what has been gathered so far and this
                        // package, so a dependency that leads back to them is not resolved twice.
                        var currentUpdate = new List<Install>();
                        currentUpdate.AddRange(current);
                        currentUpdate.AddRange(needed);
                        currentUpdate.Add(this);

                        List<Install> previous;
                        if (require.Name.ToLower() == update.Manifest.Name.ToLower() && (require.Version == null || update.Manifest.Version >= require.Version) && update.FindNeeded(updates, currentUpdate, out previous))
                        {
                            needed.AddRange(previous);
                            satisfied = true;
                        }
                    }

                    if (!satisfied)
                    {
                        Log.Info("Update '{0}' can not be installed because it is missing dependency '{1} v{2}'", this.Name, require.Name, require.VersionString);
                        return false;
                    }
                }
            }

            // Added last so the returned order is dependency first.
            needed.Add(this);
            return true;
        }

        /// <summary>
        /// Uses the manifest copy already on disk when present instead of extracting it again.
        /// </summary>
        public InstallResult Apply(bool inProgress)
        {
            string manifestFile = ExtractManifest(false);
            return Apply(manifestFile, inProgress);
        }

        /// <summary>
        /// Removes both the manifest copy and the zip. The zip is closed first so its open handle
        /// does not hold the file. Any error is swallowed, so cleanup never changes an install
        /// result.
        /// </summary>
        public void Delete()
        {
            try
            {
                string manFile = GetManifestName();

                if (File.Exists(manFile))
                    File.Delete(manFile);

                zip.ZipFile.Close();

                if (File.Exists(zip.ZipFile.Name))
                    File.Delete(zip.ZipFile.Name);
            }
            catch (Exception) { }
        }

        #region Private Methods

        /// <summary>
        /// Reads the manifest again from the given file rather than from the cached Manifest
        /// property.
        /// </summary>
        private InstallResult Apply(string manifestFile, bool inProgress)
        {
            Log.Info("Applying update " + manifestFile);

            // Prepare temporary location for updates
            string tempPath = Path.Combine(Configure.VolatileRoot, this.Name);

            InstallManifest installManifest = SETools.DeserializeObject<InstallManifest>(manifestFile);

            InstallResult result = InstallResult.Failure;

            try
            {
                result = PerformInstall(tempPath, inProgress);

                // The catalog is written before any cleanup, so the record reflects the script's
                // result even if deleting files later fails.
                UpdateCatalogInfo(installManifest, result);

                // No delete if there is a problem, will delete temporary 
                // installer at the next successful update.
                switch (result)
                {
                    case InstallResult.Failure:
                    case InstallResult.InProgressRebootNeeded:
                        break;
                    default:
                        Delete();
                        break;
                }
            }
            finally
            {
                // The zip is closed here even when Delete has already closed it, so the handle is
                // released on every path, including an exception.
                zip.ZipFile.Close();

                // Delete temporary directory and all files
                try
                {
                    // The unpack folder is removed on every outcome; errors are ignored.
                    Directory.Delete(tempPath, true);
                }
                catch (Exception) { }
            }

            return result;
        }

        // Perform the extraction and execution of the powershell script.
        // inProgress tells the powershell script the value for $continueFlag.
        // For compatibility, the powershell script should check all the 
        // conditions first, and only return inProgressRebootNeeded if the 
        // flag is passed and the current state is consistent with a 
        // previous inProgressRebootNeeded result.
        private InstallResult PerformInstall(string tempPath, bool inProgress)
        {
            // Extract installation contents to the temporary location
            zip.ExtractAll(tempPath);

            // Find powershell script 
            string scriptFile = Path.Combine(tempPath, "run.ps1");
            // A package without run.ps1 counts as Failure and nothing is executed.
            if (!File.Exists(scriptFile))
                return InstallResult.Failure;

            // The script is prefixed with $continueFlag set to the text of the bool, so true gives
            // "$continueFlag = 'True';". A set-location into the unpack folder follows, with each
            // single quote doubled to escape it in a PowerShell literal: C:\a'b becomes
            // 'C:\a''b\'.
            Log.Info("Running script: {0}", scriptFile);

            // Execute powershell                            
            using (var reader = new StreamReader(scriptFile))
            {
                // Setting the directory is necessary so that the powershell script
                // can access support files (but not the manifest).
                string script = "$continueFlag = '" + inProgress.ToString() + "'; " +
                    " set-location '" + tempPath.Replace("'", "''") + "\\'\n" + reader.ReadToEnd();
                using (RunspaceInvoke runspace = new RunspaceInvoke())
                {
                    IList errors;
                    // Everything the script writes to its output is kept only as debug log lines.
                    foreach (PSObject output in runspace.Invoke(script, null, out errors))
                    {
                        if (output != null)
                        {
                            Log.Debug("{0}", output);
                        }
                    }

                    var hadError = false;

                    // Check for errors
                    if (errors.Count > 0)
                    {
                        Log.Error("Script executed with errors.");
                        foreach (PSObject error in errors)
                        {
                            if (error != null)
                            {
                                var record = error.BaseObject as ErrorRecord;
                                string errorString = string.Format("Error message: {0}\nFullyQualified ErrorId: {1}\nLine: {2}\nLine message: {3}",
                                    record.Exception.Message, record.FullyQualifiedErrorId, record.InvocationInfo.Line, record.InvocationInfo.PositionMessage);
                                Log.Error("{0}", errorString);
                            }
                        }

                        hadError = true;
                    }

                    var result = InstallResult.Failure;

                    // A second call in the same runspace reads the variable the script left
                    // behind. Only the first returned object matters, because every branch returns
                    // or breaks.
                    foreach (PSObject res in runspace.Invoke(@"$install_result", null, out errors))
                    {
                        if (res == null)
                        {
                            Log.Error("$install_result is not defined");
                            // Exit without setting any exit code (blank) so 
                            // that msi doesn't roll back
                            return result;
                        }
                        else if (res.BaseObject.GetType() == typeof(int))
                        {
                            int value = (int)res.BaseObject;
                            // Only integers from 0 to SuccessWithScriptErrors are accepted as
                            // InstallResult values; anything else ends as Failure.
                            if (value < 0 || value > (int)InstallResult.SuccessWithScriptErrors)
                            {
                                Log.Error("$install_result out of range: {0}", value);
                                // Exit without setting any exit code (blank) so 
                                // that msi doesn't roll back
                                return result;
                            }

                            // value = 4 is always success. For values other than 4, if
                            // hadError = true, then ignore the return value and exit
                            // with a failure code.
                            if (hadError &&
                                value != (int)InstallResult.SuccessWithScriptErrors)
                                break;

                            // Reached only when there were no script errors, or when the script
                            // reports SuccessWithScriptErrors anyway.
                            result = (InstallResult)value;
                            break;
                        }
                        else
                        {
                            Log.Error("$install_result is not of type int");
                            break;
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// InProgressRebootNeeded leaves the catalog untouched so the next run can continue the
        /// install. Failure without ContinueOnError rewrites an existing record at the manifest
        /// version but marked not valid, keeping the old install date. IsNeeded then no longer
        /// offers this package, and IsReady rejects anything that requires it. Failure with
        /// ContinueOnError, or with no existing record, writes nothing. Any other result records a
        /// valid install dated now.
        /// </summary>
        private void UpdateCatalogInfo(InstallManifest install, InstallResult result)
        {
            switch (result)
            {
                case (InstallResult.InProgressRebootNeeded):
                    break;
                case (InstallResult.Failure):
                    if (!install.ContinueOnError)
                    {
                        InstalledProduct current = InstallCatalog.FindProduct(install.Name);
                        if (current != null)
                            InstallCatalog.UpdateProduct(current.Name, install.Version, false, current.InstallDate);
                    }
                    break;
                default:
                    InstallCatalog.UpdateProduct(install.Name, install.Version, true, DateTime.Now);
                    break;
            }
            return;
        }

        /// <summary>
        /// Puts the manifest copy next to its zip, for example "...\Upgrades\A.zip.manifest".
        /// </summary>
        private string GetManifestName()
        {
            return string.Format("{0}.manifest", zip.ZipFile.Name);
        }

        /// <summary>
        /// Without overwrite, an existing copy is reused, so a manifest read earlier in this run is
        /// not extracted twice.
        /// </summary>
        private string ExtractManifest(bool overwrite)
        {
            string installManifest = GetManifestName();
            if (!overwrite && File.Exists(installManifest))
                return installManifest;

            zip.Extract(Install.MANIFEST_FILE, installManifest);
            return installManifest;
        }
        #endregion
    }
}
