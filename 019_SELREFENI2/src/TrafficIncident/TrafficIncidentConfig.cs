/*
 * Builds the traffic-incident settings for one instance. The constructor first lays the options
 * found in TrafficConfig.xml over the field defaults. It then reads the radii and the primary
 * location from the MachineProductCfg.xml identity record, and finally splits the comma lists into
 * the arrays the properties return. GetCriterion turns a position in the configured criteria order
 * into one of the criterion names. If the identity record has no PrimaryLatitudeLongitude item, or
 * any step throws, the constructor throws a single wrapped exception instead of returning a partly
 * filled object.
 */
using System;
using System.Linq;
using System.Xml;

using SELREFEN.Util.Logging;

namespace SELREFEN.I2.TrafficIncident {
    /// <summary>
    /// Responsible for loading/storing TrafficIncident configuration data.
    /// </summary>
    public class TrafficIncidentConfig {
        public const string SEV4 = "Sev4";
        public const string TYPE1 = "Type1";
        public const string TYPE2 = "Type2";
        public const string TYPE3 = "Type3";
        public const string TYPE4 = "Type4";
        public const string TYPE1OLDER = "Type1Older";
        public const int NUM_RADII = 2;

        /// <summary>
        /// Only upper-case letters are trimmed, so a token such as "39n" keeps its letter and fails
        /// to convert.
        /// </summary>
        private char[] DIRECTION_CHARS = new char[] { 'N', 'S', 'E', 'W' };

        /// <summary>
        /// The position of each name here gives the meaning of the numbers in the criteria order: 1
        /// is SEV4, 2 is TYPE4, 3 is TYPE1, 4 is TYPE2, 5 is TYPE3 and 6 is TYPE1OLDER. TYPE4 is
        /// therefore number 2, not 4, and reordering this array changes what every configured order
        /// means.
        /// </summary>
        private string[] CRITERIA = new string[] {	SEV4,
                                                    TYPE4,
                                                    TYPE1,
                                                    TYPE2,
                                                    TYPE3,
                                                    TYPE1OLDER
                                                    };

        // collect values
        private double locLat = 0;
        private double locLon = 0;
        /// <summary>
        /// These defaults are overwritten by LoadTrafficConfig in the constructor when the option
        /// is present. A non-numeric option becomes 0, not the value shown here.
        /// </summary>
        private int trafficIncidentNumberToStore = 3;
        private int trafficIncidentPrimaryRadius = 15;
        private int trafficIncidentSecondaryRadius = 30;
        /// <summary>
        /// With the default "1,2,3,4,5,6", criteria are used in the same order as the CRITERIA
        /// array.
        /// </summary>
        private string trafficIncidentCriteriaOrder = "1,2,3,4,5,6";
        private string trafficIncidentType1EventCodesToInclude = "16,24,25,26,27,240,303,323,363,401,402,405,492,735,799,925,926,938,943,945,947,949,956,957,961,965,969,980,982,987,993,995,1020,1035,1338,2000";
        /// <summary>
        /// Because this default is empty, the type-2 array stays empty unless the config supplies
        /// codes.
        /// </summary>
        private string trafficIncidentType2EventCodesToInclude = ""; // no "*All*" or N/A
        private string trafficIncidentType3EventCodesToExclude = "16,24,25,26,27,240,303,323,363,401,402,405,492,735,799,925,926,938,943,945,947,949,956,957,961,965,969,980,982,987,993,995,1020,1035,1338,2000";
        /// <summary>
        /// 10080 minutes = 7 days × 24 hours × 60 minutes.
        /// </summary>
        private int trafficIncidentStartTimeThresholdMinutes1 = 10080; // I2traffic ADS: last 7 days
        /// <summary>
        /// 40320 minutes = 28 days × 24 × 60.
        /// </summary>
        private int trafficIncidentStartTimeThresholdMinutes2 = 40320; // I2traffic ADS: more than 7 days

        // allow config files to have multivalued values 
        private string[] configCriteria = new string[] { "1", "2", "3", "4", "5", "6" };
        /// <summary>
        /// These arrays stay empty unless the matching string is non-empty when the constructor
        /// splits it, so setting an option to an empty value yields no codes rather than the
        /// default list.
        /// </summary>
        private string[] type1EventCodesToInclude = new string[] { };
        private string[] type2EventCodesToInclude = new string[] { };
        private string[] type3EventCodesToExclude = new string[] { };

        /// <summary>
        /// Initializes a new <see cref="TrafficIncidentConfig"/>.
        /// </summary>
        public TrafficIncidentConfig() {
            try {
                // This must run first. The identity-record radii read below then override any
                // TrafficConfig radii, and the splitting further down reads the strings this call
                // may replace.
                LoadTrafficConfig();    // traffic tunable config

                // load identity config data - i.e., radius of crawl, primary lat/lon, etc.
                var docIdentityRec = this.GetIdentityRecord();
                XmlNode nodePrimaryRadius = docIdentityRec.SelectSingleNode("//ConfigItem[@key='TrafficIncidentPrimaryRadius']");
                // An empty value keeps the earlier radius. A ConfigItem without a value attribute
                // throws a NullReferenceException, which the catch below wraps.
                if (nodePrimaryRadius != null && !string.IsNullOrEmpty(nodePrimaryRadius.Attributes["value"].Value)) {
                    this.trafficIncidentPrimaryRadius = Convert.ToInt32(nodePrimaryRadius.Attributes["value"].Value);
                }
                XmlNode nodeSecondaryRadius = docIdentityRec.SelectSingleNode("//ConfigItem[@key='TrafficIncidentSecondaryRadius']");
                if (nodeSecondaryRadius != null && !string.IsNullOrEmpty(nodeSecondaryRadius.Attributes["value"].Value)) {
                    this.trafficIncidentSecondaryRadius = Convert.ToInt32(nodeSecondaryRadius.Attributes["value"].Value);
                }

                // convert lat/lon values
                this.GetPrimaryLocationLatLon(docIdentityRec, out locLat, out locLon);

                // set criteria for crawling config

                if (!string.IsNullOrEmpty(this.trafficIncidentCriteriaOrder)) {
                    this.configCriteria = this.trafficIncidentCriteriaOrder.Split(',');
                }
                if (!string.IsNullOrEmpty(this.trafficIncidentType1EventCodesToInclude)) {
                    this.type1EventCodesToInclude = this.trafficIncidentType1EventCodesToInclude.Split(',');
                }
                if (!string.IsNullOrEmpty(this.trafficIncidentType2EventCodesToInclude)) {
                    this.type2EventCodesToInclude = this.trafficIncidentType2EventCodesToInclude.Split(',');
                }
                if (!string.IsNullOrEmpty(this.trafficIncidentType3EventCodesToExclude)) {
                    this.type3EventCodesToExclude = this.trafficIncidentType3EventCodesToExclude.Split(',');
                }
            }
            catch (Exception e) {
                // something happened, do not continue!
                throw new Exception(String.Format("TrafficIncidentConfig - error retrieving values from Identity record and/or Config - message = {0}, stack trace = {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Convert criteria value (1-based) to index (0-based).
        /// </summary>
        public string GetCriterion(int index) {
            // The index is a 0-based position in configCriteria, and the entry at that position is
            // a 1-based criterion number. Example: with order "3,1,2", index 0 gives "3", then
            // array index 2, which returns TYPE1. An out-of-range position or number falls back to
            // SEV4. A non-numeric entry throws from Convert.ToInt32, because nothing here catches
            // it.
            string result = TrafficIncidentConfig.SEV4;   // assume default

            if (index >= 0 && index < configCriteria.Length) {
                string cfgIndex = configCriteria[index];
                int arrayIndex = Convert.ToInt32(cfgIndex) - 1;
                if (arrayIndex >= 0 && arrayIndex < CRITERIA.Length) {
                    result = CRITERIA[arrayIndex];
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the number of incidents to store.
        /// </summary>
        public int NumberToStore { get { return trafficIncidentNumberToStore; } private set { } }

        /// <summary>
        /// Gets the primary radius value.
        /// </summary>
        public int PrimaryRadius { get { return trafficIncidentPrimaryRadius; } private set { } }

        /// <summary>
        /// Gets the secondary radius value.
        /// </summary>
        public int SecondaryRadius { get { return trafficIncidentSecondaryRadius; } private set { } }

        /// <summary>
        /// Gets the criteria order.
        /// </summary>
        public string[] ConfigCriteria { get { return configCriteria; } private set { } }

        /// <summary>
        /// Gets the list of completed and installed EventCodes to include.
        /// </summary>
        public string[] Type1EventCodesToInclude { get { return type1EventCodesToInclude; } private set { } }

        /// <summary>
        /// Gets the list of planned EventCodes to include.
        /// </summary>
        public string[] Type2EventCodesToInclude { get { return type2EventCodesToInclude; } private set { } }

        /// <summary>
        /// Gets the list of other state EventCodes to exclude.
        /// </summary>
        public string[] Type3EventCodesToExclude { get { return type3EventCodesToExclude; } private set { } }

        /// <summary>
        /// Gets the "recent" threshhold, in minutes.
        /// </summary>
        public int StartTimeThresholdMinutes1 { get { return trafficIncidentStartTimeThresholdMinutes1; } private set { } }

        /// <summary>
        /// Gets the "not-so-recent" threshhold, in minutes.
        /// </summary>
        public int StartTimeThresholdMinutes2 { get { return trafficIncidentStartTimeThresholdMinutes2; } private set { } }

        /// <summary>
        /// Gets the desired (primary) location expressed in latitude (0 is considered empty).
        /// </summary>
        public double LocLat { get { return locLat; } private set { } }

        /// <summary>
        /// Gets the desired (primary) location expressed in longitude (0 is considered empty).
        /// </summary>
        public double LocLon { get { return locLon; } private set { } }

        /// <summary>
        /// A missing file yields an empty document. Every SelectSingleNode on it returns null, so
        /// the radii keep their values and the location lookup throws.
        /// </summary>
        private XmlDocument GetIdentityRecord() {
            XmlDocument doc = new XmlDocument();
            string machineConfigPath = System.IO.Path.Combine(SELREFEN.I2.Util.Config.ManagedConfigRoot, "MachineProductCfg.xml"); // config/managed/MachineProductCfg.xml
            if (System.IO.File.Exists(machineConfigPath)) {
                doc.Load(machineConfigPath);
            }
            return doc;
        }

        /// <summary>
        /// Like the identity record, a missing file leaves an empty document, so no option is found
        /// and every default stays.
        /// </summary>
        private void LoadTrafficConfig() {
            XmlDocument doc = new XmlDocument();
            string machineConfigPath = System.IO.Path.Combine(SELREFEN.I2.Util.Config.ManagedConfigRoot, "TrafficConfig.xml"); // config/managed/TrafficConfig.xml
            if (System.IO.File.Exists(machineConfigPath)) {
                doc.Load(machineConfigPath);
            }

            // Only options present in the file are read; missing options keep the field defaults.
            if (HasTrafficConfigOption(doc, "IncidentNumberToStore")) trafficIncidentNumberToStore = GetTrafficConfigOptionInt(doc, "IncidentNumberToStore");
            if (HasTrafficConfigOption(doc, "IncidentPrimaryRadius")) trafficIncidentPrimaryRadius = GetTrafficConfigOptionInt(doc, "IncidentPrimaryRadius");
            if (HasTrafficConfigOption(doc, "IncidentSecondaryRadius")) trafficIncidentSecondaryRadius = GetTrafficConfigOptionInt(doc, "IncidentSecondaryRadius");
            if (HasTrafficConfigOption(doc, "IncidentCriteriaOrder")) trafficIncidentCriteriaOrder = GetTrafficConfigOptionString(doc, "IncidentCriteriaOrder");
            if (HasTrafficConfigOption(doc, "IncidentType1EventCodesToInclude")) trafficIncidentType1EventCodesToInclude = GetTrafficConfigOptionString(doc, "IncidentType1EventCodesToInclude");
            if (HasTrafficConfigOption(doc, "IncidentType2EventCodesToInclude")) trafficIncidentType2EventCodesToInclude = GetTrafficConfigOptionString(doc, "IncidentType2EventCodesToInclude");
            if (HasTrafficConfigOption(doc, "IncidentType3EventCodesToExclude")) trafficIncidentType3EventCodesToExclude = GetTrafficConfigOptionString(doc, "IncidentType3EventCodesToExclude");
            if (HasTrafficConfigOption(doc, "IncidentStartTimeThresholdMinutes1")) trafficIncidentStartTimeThresholdMinutes1 = GetTrafficConfigOptionInt(doc, "IncidentStartTimeThresholdMinutes1");
            if (HasTrafficConfigOption(doc, "IncidentStartTimeThresholdMinutes2")) trafficIncidentStartTimeThresholdMinutes2 = GetTrafficConfigOptionInt(doc, "IncidentStartTimeThresholdMinutes2");
        }

        private bool HasTrafficConfigOption(XmlDocument doc, string option) {
            // The absolute path matches only options that are direct children of a TrafficConfig
            // root element.
            return doc.SelectSingleNode(String.Format("/TrafficConfig/{0}", option)) != null;
        }

        // helper methods

        private void GetPrimaryLocationLatLon(XmlDocument docIdentityRec, out double lat, out double lon) {
            lat = 0;
            lon = 0;

            try {
                XmlNode nodeLocation = docIdentityRec.SelectSingleNode("//ConfigItem[@key='PrimaryLatitudeLongitude']");   // Example: "value=77W-39N"
                if (nodeLocation != null) {
                    string val = nodeLocation.Attributes["value"].Value;
                    // The value must be longitude first, then latitude, joined by '-'. With fewer
                    // than two parts, tokens[1] throws. A minus sign inside a number would also
                    // split the value in the wrong place.
                    string[] tokens = val.Split('-');

                    // get latitude
                    string lonToken = tokens[0];  // "77W"
                    string latToken = tokens[1];  // "39N"
                    // Trace for "77W-39N": "39N" is trimmed to 39 and stays positive, while "77W"
                    // is trimmed to 77 and becomes -77 because it contains 'w'. The sign test
                    // looks for the letter anywhere in the token.
                    lat = Convert.ToDouble(latToken.Trim(DIRECTION_CHARS));
                    if (latToken.ToLower().Contains("s")) {
                        lat = lat * -1;
                    }

                    // get longitude
                    lon = Convert.ToDouble(lonToken.Trim(DIRECTION_CHARS));
                    if (lonToken.ToLower().Contains("w")) {
                        lon = lon * -1;
                    }
                }
                else {
                    // This exception is caught just below and wrapped, then wrapped again by the
                    // constructor's catch.
                    throw new Exception("TrafficIncidentConfig - cannot locate 'PrimaryLatitudeLongitude' value in Identity record");
                }
            }
            catch (Exception e) {
                // something happened, do not continue!
                throw new Exception(String.Format("TrafficIncidentConfig - error calculating Primary Lat/Long from Identity record - message = {0}, stack trace = {1}", e.Message, e.StackTrace));
            }
        }
        private string GetTrafficConfigNodeValue(XmlDocument doc, string option) {
            // An absent option returns "", not null.
            string result = "";

            XmlElement elem = (XmlElement)doc.SelectSingleNode(String.Format("/TrafficConfig/{0}", option));
            if (elem != null)
                result = elem.InnerText;

            return result;
        }
        private string GetTrafficConfigOptionString(XmlDocument doc, string option) {
            return this.GetTrafficConfigNodeValue(doc, option);
        }
        private int GetTrafficConfigOptionInt(XmlDocument doc, string option) {
            int result = 0;

            try {
                // An absent or empty option gives "", which Convert.ToInt32 rejects. That failure,
                // like any non-numeric text, is logged and yields 0 rather than the field default.
                result = Convert.ToInt32(this.GetTrafficConfigNodeValue(doc, option));
            }
            catch (Exception ex) {
                Log.Error("TrafficIncidentConfig - error in GetTrafficConfigOption(), returning zero - Error getting value for {0}, Error Message = {1}", option, ex.Message);
            }

            return result;
        }
    }
}
