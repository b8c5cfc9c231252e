using System;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using SELREFEN.SE.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Represents a product and a version
    /// </summary>
    public class VersionedProduct
    {
        private string name;
        private Version version;

        public VersionedProduct()
        {
        }

        public VersionedProduct(string name, Version version)
        {
            this.name = name;
            this.version = version;
        }

        [System.Xml.Serialization.XmlText()]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
        [System.Xml.Serialization.XmlAttribute("version")]
        public string VersionString
        {
            // A null version reads back as null, so the attribute is left out when serialized and
            // a missing attribute leaves Version null.
            get { return version != null ? version.ToString() : null; }
            set { this.version = Install.ParseVersion(value); }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public Version Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
    }

    /// <summary>
    /// An InstalledProduct is used represent a product that has been installed in the Upgrade folder
    /// </summary>
    public class InstalledProduct
    {
        public InstalledProduct()
        {
            // A default-constructed product, as the deserializer creates it, counts as not valid
            // until the file says otherwise.
            Valid = false;
        }
        public InstalledProduct(string name, Version version, bool valid, DateTime installDate)
        {
            Name = name;
            Version = version;
            Valid = valid;
            InstallDate = installDate;
        }

        [System.Xml.Serialization.XmlElement("Name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlElement("Version")]
        public string VersionString
        {
            get { return Version != null ? Version.ToString() : null; }
            set { Version = Install.ParseVersion(value); }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public Version Version { get; set; }

        [System.Xml.Serialization.XmlElement("Valid")]
        public bool Valid { get; set; }

        [System.Xml.Serialization.XmlElement("InstallDate")]
        public DateTime InstallDate { get; set; }

        [System.Xml.Serialization.XmlArray("History")]
        public List<InstalledProduct> History { get; set; }
    }

    /// <summary>
    /// The InstallManifest represents the manifest.xml file for each install (zip)
    /// </summary>
    [System.Xml.Serialization.XmlType("ProductInstall")]
    public class InstallManifest
    {
        public InstallManifest()
        {
        }

        private string name;
        private Version version;
        private string[] updates;
        private VersionedProduct[] requires;
        /// <summary>
        /// Defaults to true when the manifest has no StopClient element.
        /// </summary>
        private bool stopClient = true;
        /// <summary>
        /// MinValue means a manifest without ApplyDate is always due, since IsTimeToProcess
        /// compares against the current time.
        /// </summary>
        private DateTime applyDate = DateTime.MinValue;

        [System.Xml.Serialization.XmlElement("Name")]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
        [System.Xml.Serialization.XmlElement("Version")]
        public string VersionString
        {
            get { return version != null ? version.ToString() : null; }
            set { this.version = Install.ParseVersion(value); }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public Version Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
        [System.Xml.Serialization.XmlArray("Updates")]
        [System.Xml.Serialization.XmlArrayItem("Version", typeof(string))]
        public string[] Updates
        {
            get { return this.updates; }
            set { this.updates = value; }
        }
        [System.Xml.Serialization.XmlArray("Requires")]
        [System.Xml.Serialization.XmlArrayItem("Product", typeof(VersionedProduct))]
        public VersionedProduct[] Requires
        {
            get { return this.requires; }
            set { this.requires = value; }
        }
        [System.Xml.Serialization.XmlElement("ApplyDate")]
        public string ApplyDate
        {
            // Written and read back with the current culture, so a catalog or manifest date must
            // be in a format DateTime.Parse accepts on the device.
            get { return applyDate.ToString(); }
            set { applyDate = DateTime.Parse(value); }
        }
        [System.Xml.Serialization.XmlElement("StopClient")]
        public bool StopClient
        {
            get { return this.stopClient; }
            set { this.stopClient = value; }
        }
        [System.Xml.Serialization.XmlElement("ContinueOnError")]
        public bool ContinueOnError { get; set; }

        [System.Xml.Serialization.XmlIgnore()]
        public bool IsTimeToProcess
        {
            get
            {
                // Local time is used on both sides, so an ApplyDate is read as device local time.
                return applyDate < DateTime.Now;
            }
        }
    }

    /// <summary>
    /// The catalog is used to indicates whats installed and in what version
    /// </summary>
    public class InstallCatalog
    {
        /// <summary>
        /// Get an InstalledProduct instance given product name
        /// </summary>
        /// <param name="name">Name of the product installed</param>
        /// <returns>InstalledProduct or null if not installed</returns>
        public static InstalledProduct FindProduct(string name)
        {
            // Catalog files are keyed by the lower-cased product name, so "Core" and "core" share
            // one file.
            string fileName = Path.Combine(Configure.SystemRoot, Path.Combine(@"Upgrades\Catalogs", name.ToLower() + ".xml"));
            if (File.Exists(fileName))
            {
                return SETools.DeserializeObject<InstalledProduct>(fileName);
            }
            else
                return null;
        }

        /// <summary>
        /// Update the catalog with the latest install information
        /// </summary>
        /// <param name="name">Name of product installed</param>
        /// <param name="version">Version of product</param>
        /// <param name="valid">True if product was installed correctly</param>
        /// <param name="installDate">Current date</param>
        public static void UpdateProduct(string name, Version version, bool valid, DateTime installDate)
        {
            InstalledProduct product = new InstalledProduct(name, version, valid, installDate);
            string catalogFolder = Path.Combine(Configure.SystemRoot, @"Upgrades\Catalogs");
            string catalogFileName = Path.Combine(catalogFolder, name.ToLower() + ".xml");

            // Ensure the folder is present
            if (!Directory.Exists(catalogFolder))
            {
                Directory.CreateDirectory(catalogFolder);
            }

            if (File.Exists(catalogFileName))
            {
                // The previous entry becomes the head of the history list, followed by its own
                // older history, so newest comes first.
                InstalledProduct existing = SETools.DeserializeObject<InstalledProduct>(catalogFileName);
                product.History = existing.History ?? new List<InstalledProduct>();
                // A previous entry with no history yet is treated as having an empty history.
                product.History = new InstalledProduct[] { existing }.Concat(product.History).ToList();
            }

            // Do not let history get large
            if (product.History != null)
            {
                // Only the top entry keeps a History list; each older entry has its nested history
                // dropped so the file does not grow as a tree on every update.
                product.History.ForEach(h => h.History = null);
            }

            SETools.SerializeObject<InstalledProduct>(product, catalogFileName);
        }
    }

    /// <summary>
    /// Represents a installed update
    /// </summary>
    public partial class Install : IDisposable
    {
        private const string MANIFEST_FILE = "manifest.xml";

        private SELREFEN.SE.Util.Zip.ZipUtility zip;
        private InstallManifest manifest;

        public static Version ParseVersion(string value)
        {
            // Null or empty means no version; callers compare with == and <, which treat a null
            // Version as smaller than any version.
            if (string.IsNullOrEmpty(value))
                return null;

            var parts = value.Split('.');
            switch (parts.Length)
            {
                // String.Split never returns an empty array, so this case is never reached.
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
                // Five or more parts are rejected; a non-numeric part throws FormatException from
                // int.Parse instead.
                default:
                    throw new ApplicationException("Version string not in correct format");
            }
        }

        /// <summary>
        /// Return the name of the Zip File
        /// </summary>
        public string Name
        {
            // The file name only, without folder, is also used as the temporary extract folder
            // name under VolatileRoot.
            get { return Path.GetFileName(zip.ZipFile.Name); }
        }

        /// <summary>
        /// Initialize a new instance of the Install class
        /// </summary>
        /// <param name="FileName">Name of the Zip file to open and extract the manifest.xml from</param>
        public Install(string FileName)
        {
            this.zip = new SELREFEN.SE.Util.Zip.ZipUtility(FileName);
        }

        /// <summary>
        /// Return the manifest file
        /// </summary>
        public InstallManifest Manifest
        {
            get
            {
                if (manifest == null)
                {
                    // Always re-extracts here so a manifest left from an earlier run of a replaced
                    // zip is not reused.
                    string manifestFile = ExtractManifest(true);
                    Log.Info("Reading Update '{0}' manifest '{1}'", Name, manifestFile);
                    // Cached after the first read; later checks on this instance see the same
                    // manifest even if the zip changes.
                    manifest = SETools.DeserializeObject<InstallManifest>(manifestFile);
                }
                return manifest;
            }
        }
        
        /// <summary>
        /// Dispose of this instance
        /// </summary>
        public void Dispose()
        {
            // Close the zip file
            zip.ZipFile.Close();
        }

        /// <summary>
        /// Determine if this update is needed
        /// </summary>
        /// <returns>True if the update needs to be applied</returns>
        public bool IsNeeded()
        {
            Log.Info("Checking if update '{0}' is needed", Name);

            manifest = Manifest;

            // See if the update has already been installed
            InstalledProduct installedProduct = InstallCatalog.FindProduct(manifest.Name);
            // Exact version match means this package is already applied, whether the catalog marks
            // it valid or not.
            if (installedProduct != null && installedProduct.Version == manifest.Version)
            {
                // The update has already been installed, no longer needed
                Log.Info("Update '{0}' has already been installed", Name);
                return false;
            }
            else if (manifest.Updates == null || manifest.Updates.Length == 0)
            {
                // Check if newer version is installed
                installedProduct = InstallCatalog.FindProduct(manifest.Name);
                if (installedProduct != null && manifest.Version < installedProduct.Version)
                {
                    Log.Info("Update '{0}' (or a higher version) has already been installed", Name);
                    return false;
                }
            }
            // Else: need to decide if update list can be updated or installed
            return true;
        }

        /// <summary>
        /// Determine if this update is ready to install by looking at ApplyDate and Reqires and Updates fields
        /// </summary>
        /// <returns>True if ApplyDate has passed and requirements and update requirements where met</returns>
        public bool IsReady()
        {
            Log.Info("Checking if update '{0}' is ready", Name);

            manifest = Manifest;

            // Check ApplyDate to see if time has arrived to install
            if (!manifest.IsTimeToProcess)
            {
                Log.Info("Update does not need to be installed because ApplyDate has not passed");
                return false;
            }

            // Check to see if we define updates that must be updated to this version
            if (manifest.Updates != null && manifest.Updates.Length > 0)
            {
                var installedProduct = InstallCatalog.FindProduct(manifest.Name);
                bool found = false;
                if (installedProduct != null)
                {
                    foreach (var item in manifest.Updates)
                    {
                        // A patch applies only when the installed version is valid and equals one
                        // of the listed from-versions exactly.
                        if (installedProduct.Valid && installedProduct.Version == ParseVersion(item))
                        {
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    Log.Info("Update does not need to be installed because it doesn't apply to the products installed");
                    return false;
                }
            }

            // Check the Requires list to ensure it has been installed
            if (manifest.Requires != null)
            {
                foreach (var item in manifest.Requires)
                {
                    InstalledProduct installedProduct = InstallCatalog.FindProduct(item.Name);
                    // A dependency needs a valid catalog entry at or above the required version; a
                    // null required version always passes the comparison.
                    if (installedProduct == null || (!installedProduct.Valid) || installedProduct.Version < item.Version)
                    {
                        Log.Info("Update can not be installed because it is missing dependency '{0} v{1}'", item.Name, item.VersionString);
                        return false;
                    }

                }
            }
            Log.Debug("Update '{0}' is ready", Name);
            return true;
        }

        /// <summary>
        /// Find the dependent updates needed to install this update
        /// This method will check Prereq and UpdateTo tags
        /// </summary>
        /// <param name="updates">List of updates</param>
        /// <returns>A list of updates that need to be applied (will include itself), null if none of the updates will provide the needed dependencies</returns>
        public List<Install> FindNeeded(IEnumerable<Install> updates)
        {
            List<Install> needed;
            if (FindNeeded(updates, new List<Install>(), out needed))
            {
                return needed;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds, in install order, the packages this one needs followed by itself; current holds
        /// packages already on the chain and stops cycles.
        /// </summary>
        private bool FindNeeded(IEnumerable<Install> updates, List<Install> current, out List<Install> needed)
        {
            needed = new List<Install>();

            // Prevent loops
            if (current.Contains(this))
                return true;

            Log.Info("Finding dependent updates for '{0}'", Name);

            manifest = Manifest;

            // See if this update fiels must be applied to any other release to install
            if (manifest.Updates == null || manifest.Updates.Length == 0)
            {
                foreach (var item in current)
                {
                    // A full package is skipped, but reported as satisfied, when the chain already
                    // holds a higher version of the same product.
                    if (manifest.Name.ToLower() == item.Manifest.Name.ToLower() && manifest.Version < item.Manifest.Version)
                    {
                        // A higher version is already part of the list
                        return true;
                    }
                }
            }

            // see if we only want to update one version to the next
            if (manifest.Updates != null && manifest.Updates.Length > 0)
            {
                bool found = false;
                var installedProduct = InstallCatalog.FindProduct(manifest.Name);
                if (installedProduct != null)
                {
                    foreach (var item in manifest.Updates)
                    {
                        // The installed product already matches a from-version, so no earlier
                        // patch needs to be pulled in.
                        if (installedProduct.Valid && installedProduct.Version == ParseVersion(item))
                        {
                            found = true;
                            break;
                        }
                    }
                }

                foreach (var item in manifest.Updates)
                {
                    if (found)
                        break;
                    var version = ParseVersion(item);
                    // Otherwise look for a package in the folder that produces one of the
                    // from-versions; the first one whose own chain resolves is used and its chain
                    // is placed before this one.
                    foreach (var update in updates)
                    {
                        List<Install> checkInstalls;
                        if (manifest.Name.ToLower() == update.Manifest.Name.ToLower() &&
                            version == update.Manifest.Version &&
                            update.FindNeeded(updates, current, out checkInstalls))
                        {
                            needed.AddRange(checkInstalls);
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    Log.Info("Update '{0}' can not be installed because it doesn't have a version to upgrade from", Name);
                    return false;
                }
            }

            // Check the Requires list to see if it is installed
            if (manifest.Requires != null)
            {
                foreach (var item in manifest.Requires)
                {
                    bool found = false;
                    // Check to see if dependency is installed
                    var installedProduct = InstallCatalog.FindProduct(item.Name);
                    // An installed dependency still lets the loop below run, but it breaks at once
                    // because found is already set.
                    if (installedProduct != null && installedProduct.Valid && (item.Version == null || installedProduct.Version >= item.Version))
                    {
                        found = true;
                    }

                    // Look if dependency appers in the updates list
                    foreach (var update in updates)
                    {
                        List<Install> checkInstalls;
                        if (found)
                            break;

                        // create a search list including already requested items to accound for circular references
                        List<Install> searchUpdates = new List<Install>();
                        // Packages picked up earlier in this call are added so that a dependency
                        // reached twice is not pulled in a second time.
                        searchUpdates.AddRange(current);
                        searchUpdates.AddRange(needed);
                        searchUpdates.Add(this);

                        // Any package of the dependency's product at or above the required version
                        // will do; every such package whose chain resolves is added, so one
                        // dependency can contribute several.
                        if (item.Name.ToLower() == update.Manifest.Name.ToLower() &&
                            (item.Version == null || update.Manifest.Version >= item.Version) &&
                            update.FindNeeded(updates, searchUpdates, out checkInstalls))
                        {
                            needed.AddRange(checkInstalls);
                            found = true;
                        }

                    }

                    if (!found)
                    {
                        Log.Info("Update '{0}' can not be installed because it is missing dependency '{1} v{2}'", Name, item.Name, item.VersionString);
                        return false;
                    }
                }
            }

            // Added last so that every prerequisite collected above comes before this package in
            // the list.
            needed.Add(this);
            return true;
        }

        /// <summary>
        /// Apply the install
        /// </summary>
        /// <param name="inProgress">True if we are coming back after a reboot</param>
        /// <returns>An install result</returns>
        public InstallResult Apply(bool inProgress)
        {
            // Reuses the manifest already extracted next to the zip, which after a reboot may be
            // the only copy read so far.
            string manifestFile = this.ExtractManifest(false);

            // Return result
            var result = this.Apply(manifestFile, inProgress);
            return result;
        }

        /// <summary>
        /// Delete the install zip
        /// </summary>
        public void Delete()
        {
            try
            {
                string manifestFile = this.GetManifestName();
                // The extracted manifest sits beside the zip as "<zip>.manifest" and is removed
                // with it.
                if (File.Exists(manifestFile))
                {
                    File.Delete(manifestFile);
                }
                // The zip must be closed before File.Delete, or the open handle makes the delete
                // fail.
                zip.ZipFile.Close();
                if (File.Exists(zip.ZipFile.Name))
                {
                    File.Delete(zip.ZipFile.Name);
                }
            }
            catch (Exception)
            {
            }
        }

        private InstallResult Apply(string manifestFile, bool inProgress)
        {
            Log.Info("Applying update " + manifestFile);

            // Create temporary directory to extract install to
            var tempInstallFolder = Path.Combine(Configure.VolatileRoot, Name);

            // Read from the extracted file rather than the cached Manifest so a resumed install
            // uses the manifest it started with.
            var install = SETools.DeserializeObject<InstallManifest>(manifestFile);
            InstallResult ret = InstallResult.Failure;
            try
            {
                ret = PerformInstall(tempInstallFolder, inProgress);
                UpdateCatalogInfo(install, ret);
                switch (ret)
                {
                    case InstallResult.Failure:
                    // The package is kept on failure or when a reboot is needed, so it is found
                    // again and retried or resumed.
                    case InstallResult.InProgressRebootNeeded:
                        break;
                    default:
                        // Remove the install file
                        this.Delete();
                        break;
                }
            }
            finally
            {
                zip.ZipFile.Close();
                try
                {
                    // Remove the temporary folder
                    System.IO.Directory.Delete(tempInstallFolder, true);
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }

        private void UpdateCatalogInfo(InstallManifest install, InstallResult result)
        {
            switch (result)
            {
                case InstallResult.InProgressRebootNeeded:
                    // New catalog info was not updated, product was not installe dyet
                    break;
                case InstallResult.Failure:
                    // An install failure occurred
                    // If we should still be considered a good install, skip updating the catalog
                    if (install.ContinueOnError)
                        break;

                    // Update the catalog to show this was a failed install
                    // Get previous version
                    var installedProduct = InstallCatalog.FindProduct(install.Name);
                    if (installedProduct != null)
                    {
                        // Records the new version as not valid while keeping the old install date;
                        // a product never installed before gets no catalog entry at all.
                        InstallCatalog.UpdateProduct(installedProduct.Name, install.Version, false, installedProduct.InstallDate);
                    }
                    break;
                default:
                    // Update the catalog if the update was applied
                    InstallCatalog.UpdateProduct(install.Name, install.Version, true, DateTime.Now);
                    break;
            }
        }

        private string GetManifestName()
        {
            // Example: "C:\...\Upgrades\core.zip" gives "C:\...\Upgrades\core.zip.manifest".
            return string.Format("{0}.manifest", zip.ZipFile.Name);
        }

        private string ExtractManifest(bool overwrite)
        {
            var outputFile = GetManifestName();
            // Without overwrite an existing extracted manifest is kept as it is, even if the zip
            // has changed since.
            if (!overwrite && File.Exists(outputFile))
            {
                return outputFile;
            }

            zip.Extract(MANIFEST_FILE, outputFile);

            return outputFile;
        }
    }
}
