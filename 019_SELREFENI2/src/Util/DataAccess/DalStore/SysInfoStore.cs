using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.DataAccess.DalStore
{
    /// <summary>
    /// Provide system info records. A store for system info data.
    /// </summary>
    public class SysInfoStore : AbstractDalStore
    {
        static SysInfoStore()
        {
        }

        /// <summary>
        /// recType picks the record producer. An unrecognized type leaves recProducer null, so Get
        /// then returns null.
        /// </summary>
        public SysInfoStore(string recType)
        {
            this.recType = recType;
            switch (recType)
            {
                case "system":
                    recProducer = GetSystemRecord;
                    break;
                case "identity":
                    recProducer = GetIdentityRecord;
                    break;
                case "event":
                    recProducer = EventDataRecord.GetEventRecord;
                    break;
            }
        }

        // Template for producing system data group records
        private const string TagTemplate = "<{0}>{1}</{0}>";
        /// <summary>
        /// Also selects the key list in GetAllKeys and names the type in read-only errors.
        /// </summary>
        private readonly string recType;

        // A common signature for various flavors of GetRecord)
        private delegate string RecProducer(string key, DateTime expiration, Dictionary<string, string> dicPlaylistValues);
        private readonly RecProducer recProducer;

        /// <summary>
        /// Get the system data record, the sysinfo store specific record construct.
        /// </summary>
        /// The key param is not used.
        public static string GetSystemRecord(string key, DateTime now, Dictionary<string, string> dicPlaylistValues)
        {
            Log.Debug("SysInfoStore:GetSystemRecord new MachineConfigManager");
            MachineConfigManager mcm = new MachineConfigManager();
            return GetSystemRecord(mcm, now, dicPlaylistValues);
        }

        public static string GetSystemRecord(MachineConfigManager mcm, DateTime now, Dictionary<string, string> dicPlaylistValues)
        {
            return GetSystemRecord(mcm.GetHeadendId(), mcm.GetFlags(), now, dicPlaylistValues);
        }

        // Get related to machines that, normally, should not change during a day.
        public static string GetSystemRecord(string headendId, IEnumerable<string> keywords, DateTime now, Dictionary<string, string> dicPlaylistValues)
        {
            // I2 version info

            // Get Version info from the currently executing assembly to print it
            // in the logs for support / debug purposes
            
            // 7.4 has 4 part version numbers, so read all
            string i2VersionString = "";

            // i2 version number. read from aasembly, since this only needs the file version
            // and we want to minimize the effort required to updte number.
            // result should be "xxyyzzz", where x is major, y is minor, z is build
            string i2VersionNumber = "0000000";

            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                i2VersionString = string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);
                // Minor and build are zero-padded to three digits. For example 7.4.12 gives
                // "7004012". This overflows that width when minor or build exceeds 999.
                i2VersionNumber = string.Format("{0}{1:000}{2:000}", v.Major, v.Minor, v.Build);
                
            }
            catch (Exception e)
            {
                Log.Error("An error occurred while trying to get version number, Exception = " 
                    + e.Message.ToString());
            }
            Log.Debug("i2VersionString = " + i2VersionString + ", i2VersionNumber = " + i2VersionNumber);

            StringBuilder sb = new StringBuilder("<system>");
            // Values are inserted without XML escaping, so a value containing '<' or '&' produces
            // malformed XML.
            sb.AppendFormat(TagTemplate, "headendId", headendId);
            sb.Append("<keywords>  ");
            foreach (string key in keywords)
                sb.AppendFormat("{0}, ", key);
            // Also drops the two padding spaces when there are no keywords, leaving "<keywords>".
            sb.Length = sb.Length - 2; // Drop the trailing comma and blank
            sb.Append("</keywords>");
            sb.AppendFormat(TagTemplate, "date", now.ToString("MM/dd/yyyy"));
            sb.AppendFormat(TagTemplate, "time", now.ToString("HH:mm:ss"));
            // ToUniversalTime treats an Unspecified DateTime as local time.
            sb.AppendFormat(TagTemplate, "dateUTC", now.ToUniversalTime().ToString("MM/dd/yyyy"));
            sb.AppendFormat(TagTemplate, "timeUTC", now.ToUniversalTime().ToString("HH:mm:ss"));
            sb.AppendFormat(TagTemplate, "day", (int)now.DayOfWeek);
            sb.AppendFormat(TagTemplate, "month", now.Month);
            sb.AppendFormat(TagTemplate, "dayMonth", now.Day);
            sb.AppendFormat(TagTemplate, "hour", now.ToString("HH"));
            sb.AppendFormat(TagTemplate, "minute", now.ToString("mm"));
            sb.AppendFormat(TagTemplate, "second", now.ToString("ss"));            
            sb.AppendFormat(TagTemplate, "logo", (dicPlaylistValues != null && dicPlaylistValues.ContainsKey("logo")) ? dicPlaylistValues["logo"] : "");
            sb.AppendFormat(TagTemplate, "flavor", (dicPlaylistValues != null && dicPlaylistValues.ContainsKey("flavor")) ? dicPlaylistValues["flavor"] : "");
            sb.AppendFormat(TagTemplate, "tagInstanceId", (dicPlaylistValues != null && dicPlaylistValues.ContainsKey("tagInstanceId")) ? dicPlaylistValues["tagInstanceId"] : "");
            sb.AppendFormat(TagTemplate, "i2VersionString", i2VersionString);
            sb.AppendFormat(TagTemplate, "i2VersionNumber", i2VersionNumber);
            sb.Append("</system>");
            return sb.ToString();
        }

        public static string GetIdentityRecord(XmlDocument doc)
        {
			StringBuilder recBuilder = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(recBuilder))
			{
                w.WriteStartDocument();
                w.WriteStartElement("identity");
                foreach (XmlElement item in doc.SelectNodes("/Config/ConfigDef/ConfigItems/ConfigItem"))
                {
                    // write attribute pairs
                    w.WriteStartElement(item.GetAttribute("key"));
                    w.WriteString(item.GetAttribute("value"));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndDocument();
            }
			
			return recBuilder.ToString();

        }

        public static string GetIdentityRecord()
        {
            XmlDocument doc = new XmlDocument();
            // Disables external entity and DTD resolution while loading the config file.
            doc.XmlResolver = null;
            string path = Path.Combine(Config.ManagedConfigRoot, "MachineProductCfg.xml");
            // A missing file still yields an empty <identity/> record.
            if (File.Exists(path))
            {
                doc.Load(path);
            }
            return GetIdentityRecord(doc);
        }
        
        // Get a record of given key from this store, if the record is older than a given expiration, return null.
        public override string Get(string key, DateTime expiration, bool bAllFieldsRequired, Dictionary<string, string> dicPlaylistValues)
        {
            // null for an unrecognized recType.
            if (recProducer == null) return null;
            return recProducer(key, expiration, dicPlaylistValues);
        }

        // Is this files store paradigm, do not support this method, throw exception.
        public override void Store(XmlElement record)
        {
            ReadOnlyException();
        }

        // Is this files store paradigm, do not support this method, throw exception.
        public override void StoreData(string fileName)
        {
            ReadOnlyException();
        }

        // Get all keys from this store.
        public override List<string> GetAllKeys()
        {
            // The "event" keys are full descriptor file paths. An unknown recType returns null,
            // which GetKeys would dereference.
            switch (recType)
            {
                case "system":
                    return new string[] { "system" }.ToList();
                case "identity":
                    return new string[] { "identity" }.ToList();
                case "event":
                    return Directory.GetFiles(EventDataRecord.EventDescriptorsPath).ToList();
            }
            return null;
        }

        public override void Truncate()
        {
        }

        public override void Clear()
        {
        }

        // Remove the record for a given key form this store.
        public override void Delete(string key)
        {
            ReadOnlyException();
        }

        // Identity record in the RecProducer signature; key and expiration are not used.
        private static string GetIdentityRecord(string key, DateTime expiration, Dictionary<string, string> dicPlaylistValues)
        {
            return GetIdentityRecord();
        }

        private void ReadOnlyException()
        {
            string s = String.Format("'{0}' records are read-only", recType);
            throw new InvalidOperationException(s);
        }
    }
}
