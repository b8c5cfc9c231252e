/*
 * Keeps the updater's progress between runs in UpdateState.xml under RootPath: a reboot counter, a
 * release name, the releases worked on and in progress, and whether force is allowed. Load copies
 * a saved state into this instance and returns false when the file is missing or unreadable. Save
 * writes the current values, and Clear resets them and deletes the file. UsingForce is never
 * written to the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.Updater
{
    [XmlType("UpdaterState")]
    public class UpdaterState
    {
        private const string STATE_FILE = "UpdateState.xml";

        private int rebootCount = 0;
        [XmlElement("RebootCount")]
        public int RebootCount
        {
            get { return rebootCount; }
            set { rebootCount = value; }
        }

        private string releaseName = null;
        [XmlElement("ReleaseName")]
        public string ReleaseName
        {
            get { return releaseName; }
            set { releaseName = value; }
        }

        /// <summary>
        /// The XML form is an array copy; the same list is exposed for editing through WorkedOn.
        /// </summary>
        private List<string> workedOn = new List<string>();
        [XmlArray("WorkedOn")]
        [XmlArrayItem("ReleaseName", typeof(string))]
        public String[] WorkedOnStrings
        {
            get { return workedOn.ToArray(); }
            // Replaces the list's contents rather than the list, so references taken from WorkedOn
            // stay current.
            set
            {
                workedOn.Clear();
                workedOn.AddRange(value);
            }
        }
        [XmlIgnore]
        public IList<string> WorkedOn
        {
            get { return workedOn; }
        }

        /// <summary>
        /// Same pattern as the worked-on list: the array property serves XML, while InProgress
        /// exposes the live list.
        /// </summary>
        private List<string> inProgress = new List<string>();
        [XmlArray("InProgress")]
        [XmlArrayItem("ReleaseName", typeof(string))]
        public String[] InProgressStrings
        {
            get { return inProgress.ToArray(); }
            set
            {
                inProgress.Clear();
                inProgress.AddRange(value);
            }
        }
        [XmlIgnore]
        public IList<string> InProgress
        {
            get { return inProgress; }
        }

        [XmlElement("ForceAllowed")]
        public bool ForceAllowed { get; set; }

        [XmlIgnore]
        public bool UsingForce { get; set; }

        public void Save()
        {
            string upgradeFile = Path.Combine(Configure.RootPath, STATE_FILE);
            SETools.SerializeObject(this, upgradeFile);
        }

        /// <summary>
        /// A read error is logged and returns false, leaving this instance's values unchanged. A
        /// successful read copies each persisted field, so an existing reference to this object
        /// sees the loaded values.
        /// </summary>
        public bool Load()
        {
            string upgradeFile = Path.Combine(Configure.RootPath, STATE_FILE);
            if (File.Exists(upgradeFile))
            {
                try
                {
                    UpdaterState state = SETools.DeserializeObject<UpdaterState>(upgradeFile);
                    if (state != null)
                    {
                        RebootCount = state.RebootCount;
                        ReleaseName = state.ReleaseName;
                        WorkedOnStrings = state.WorkedOnStrings;
                        InProgressStrings = state.InProgressStrings;
                        ForceAllowed = state.ForceAllowed;
                        return true;
                    }
                }
                catch (Exception err)
                {
                    SELREFEN.Util.Logging.Log.Error("Error reading UpdaterState", err);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the counter, release name and both lists before removing the file.
        /// </summary>
        public void Clear()
        {
            string upgradeFile = Path.Combine(Configure.RootPath, STATE_FILE);
            rebootCount = 0;
            releaseName = null;
            workedOn.Clear();
            inProgress.Clear();

            if (File.Exists(upgradeFile))
            {
                File.Delete(upgradeFile);
            }
        }
    }
}
