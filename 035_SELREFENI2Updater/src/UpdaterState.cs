/*
 * Keeps the updater's progress across restarts in an XML file under Configure.RootPath: a reboot
 * count, the current release name, two lists of release names and a force flag. Save serializes
 * this instance through its public properties. Load reads a new instance from the file and copies
 * its values into this one, returning false when the file is missing, cannot be read or yields
 * null. Clear resets the count, name and lists in memory and deletes the file. Each list is
 * exposed twice: as a string array for XML and as a live IList for callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SELREFEN.SE.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Used to track the state of the update
    /// </summary>
    [XmlType("UpdaterState")]
    public class UpdaterState
    {
        /// <summary>
        /// Save, Load and Clear each combine this name with Configure.RootPath, so all three use
        /// the same file.
        /// </summary>
        private const string STATE_FILE = "UpdateState.xml";

        private int rebootCount;
        private string releaseName;

        private List<string> workedOn = new List<string>();
        private List<string> inProgress = new List<string>();

        /// <summary>
        /// Save this instance
        /// </summary>
        public void Save()
        {
            string stateFile = Path.Combine(Configure.RootPath, STATE_FILE);
            SETools.SerializeObject<UpdaterState>(this, stateFile);
        }

        public bool Load()
        {
            string stateFile = Path.Combine(Configure.RootPath, STATE_FILE);
            if (File.Exists(stateFile))
            {
                try
                {
                    UpdaterState state = SETools.DeserializeObject<UpdaterState>(stateFile);
                    if (state != null)
                    {
                        // The values are copied into this instance instead of returning the new
                        // one, so callers holding this object see the loaded state.
                        this.RebootCount = state.RebootCount;
                        this.ReleaseName = state.ReleaseName;
                        this.ForceAllowed = state.ForceAllowed;
                        // The array setters clear and refill the existing lists, so IList
                        // references handed out earlier stay valid.
                        this.WorkedOnStrings = state.WorkedOnStrings;
                        this.InProgressStrings = state.InProgressStrings;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed read is logged and reported as false, the same result as a missing
                    // file.
                    Log.Error("Error reading UpdaterState", ex);
                    return false;
                }
            }
            return false;
        }

        public void Clear()
        {
            string stateFile = Path.Combine(Configure.RootPath, STATE_FILE);
            this.rebootCount = 0;
            this.releaseName = null;
            workedOn.Clear();
            inProgress.Clear();
            if (File.Exists(stateFile))
            {
                File.Delete(stateFile);
            }
        }

        /// <summary>
        /// Number of times to reboot before restarting the service
        /// </summary>
        [XmlElement("RebootCount")]
        public int RebootCount
        {
            get { return rebootCount; }
            set { rebootCount = value; }
        }

        /// <summary>
        /// Provides the name of the update that is currently being processed
        /// </summary>
        [XmlElement("ReleaseName")]
        public string ReleaseName
        {
            get { return releaseName; }
            set { releaseName = value; }
        }

        /// <summary>
        /// Items that have been worked on in the install process
        /// </summary>
        [XmlArray("WorkedOn")]
        [XmlArrayItem("ReleaseName", typeof(string))]
        public string[] WorkedOnStrings
        {
            // Returns a copy of the list, so changes to the array do not alter the state.
            get { return workedOn.ToArray(); }
            set
            {
                workedOn.Clear();
                workedOn.AddRange(value);
            }
        }

        [XmlIgnore()]
        public IList<string> WorkedOn
        {
            // Returns the list itself, so additions here are written by the next Save.
            get { return workedOn; }
        }

        /// <summary>
        /// Items that are currently in progress
        /// </summary>
        [XmlArray("InProgress")]
        [XmlArrayItem("ReleaseName", typeof(string))]
        public string[] InProgressStrings
        {
            get { return inProgress.ToArray(); }
            set
            {
                inProgress.Clear();
                inProgress.AddRange(value);
            }
        }

        [XmlIgnore()]
        public IList<string> InProgress
        {
            get { return inProgress; }
        }

        [XmlElement("ForceAllowed")]
        public bool ForceAllowed { get; set; }

        /// <summary>
        /// Marked XmlIgnore, so this flag is never written to the file and Load does not restore
        /// it.
        /// </summary>
        [XmlIgnore()]
        public bool UsingForce { get; set; }
    }
}
