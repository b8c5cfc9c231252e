using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using SELREFEN.I2.Util.DataAccess.DalStore;
using SELREFEN.Util;

namespace SELREFEN.I2.Util.DataAccess
{
    /// <summary>
    /// The data store of the system: records and views by data type and key. A type with a
    /// DataRecordDescriptor is kept in its SQLite store, a type with a DataViewDescriptor is built
    /// from other records, and "system", "identity" and "event" come from the SysInfoStore.
    /// </summary>
    public class DataAccessLayer : Disposable, IDal
    {
        private const string KeyPartSeparator = "_";

        /// <summary>
        /// The SQLite stores hold an open database each, so they are shared by all instances (one
        /// per database file).
        /// </summary>
        private static readonly Dictionary<string, IDalStore> recordStores = new Dictionary<string, IDalStore>();

        private readonly Dictionary<string, IDalStore> stores = new Dictionary<string, IDalStore>();
        private readonly Dictionary<string, XmlDocument> cache = new Dictionary<string, XmlDocument>();

        public XmlDocument Get(string dataType, string key)
        {
            return Get(dataType, key, false, false);
        }

        /// <summary>
        /// The record or view of that key, or null when there is none or it has expired. With
        /// useCache, a result this instance has read before is returned again (Clear forgets them).
        /// </summary>
        public XmlDocument Get(string dataType, string key, bool allFieldsRequired, bool useCache)
        {
            string cacheKey = dataType + "\n" + key;
            XmlDocument doc;
            if (useCache)
            {
                lock (cache)
                {
                    if (cache.TryGetValue(cacheKey, out doc)) return doc;
                }
            }
            IDalStore store = GetStore(dataType);
            string xml;
            lock (store)
            {
                xml = store.Get(key, DateTime.Now, allFieldsRequired, null);
            }
            doc = null;
            if (xml != null)
            {
                doc = new XmlDocument();
                doc.LoadXml(xml);
            }
            if (useCache)
            {
                lock (cache) cache[cacheKey] = doc;
            }
            return doc;
        }

        /// <summary>
        /// Stores one record: the document element, whose name is its data type.
        /// </summary>
        public void Store(XmlDocument doc)
        {
            Store(doc.DocumentElement);
        }

        public void Store(XmlElement record)
        {
            StoreData(record.Name, new[] { record });
        }

        /// <summary>
        /// Stores each child element of the document element (the root itself is only a container),
        /// each as a record of the type its name gives.
        /// </summary>
        public void StoreData(XmlDocument doc)
        {
            foreach (var group in doc.DocumentElement.ChildNodes.OfType<XmlElement>().GroupBy(e => e.Name))
            {
                StoreData(group.Key, group.ToList());
            }
        }

        public void StoreData(string dataType, IEnumerable<XmlElement> records)
        {
            IDalStore store = GetStore(dataType);
            lock (store)
            {
                store.StoreData(records);
            }
            Forget(dataType);
        }

        /// <summary>
        /// Deletes every record of the type.
        /// </summary>
        public void Delete(string dataType)
        {
            IDalStore store = GetStore(dataType);
            lock (store)
            {
                store.Truncate();
            }
            Forget(dataType);
        }

        public void Delete(string dataType, string key)
        {
            Delete(dataType, new[] { key });
        }

        public void Delete(string dataType, IEnumerable<string> keys)
        {
            IDalStore store = GetStore(dataType);
            lock (store)
            {
                store.DeleteKeys(keys.ToList());
            }
            Forget(dataType);
        }

        public List<string> GetDataKeysList(string dataType)
        {
            IDalStore store = GetStore(dataType);
            lock (store)
            {
                return store.GetAllKeys();
            }
        }

        /// <summary>
        /// The keys of the type that match a regular expression.
        /// </summary>
        public List<string> GetDataKeysList(string dataType, string pattern)
        {
            var regex = new Regex(pattern);
            return GetDataKeysList(dataType).FindAll(regex.IsMatch);
        }

        /// <summary>
        /// Forgets what this instance has read, so that the next reads go to the stores.
        /// </summary>
        public void Clear()
        {
            lock (cache) cache.Clear();
        }

        /// <summary>
        /// The key of a record: the values of the descriptor's key XPaths (relative to the record),
        /// joined by '_'.
        /// </summary>
        public static string GetKey(XmlElement record, DataRecordDescriptor descriptor)
        {
            if (descriptor == null || descriptor.Key == null || descriptor.Key.Length == 0)
            {
                throw new DataAccessException("no key is described for '{0}' records", record.Name);
            }
            var parts = new List<string>();
            foreach (string xpath in descriptor.Key)
            {
                XmlNode node = record.SelectSingleNode(xpath);
                if (node == null || string.IsNullOrEmpty(node.InnerText))
                {
                    throw new DataAccessException("'{0}' record has no key at '{1}'", record.Name, xpath);
                }
                parts.Add(node.InnerText.Trim());
            }
            return string.Join(KeyPartSeparator, parts);
        }

        /// <summary>
        /// When the record expires (UTC): the time at the descriptor's ExpirationXPath, read with
        /// its ExpirationFormat and ExpirationType; without an XPath, ExpirationTime seconds from
        /// now; null when neither is set or the record has no such time.
        /// </summary>
        public static DateTime? GetExpiration(XmlElement record, DataRecordDescriptor descriptor)
        {
            if (string.IsNullOrEmpty(descriptor.ExpirationXPath))
            {
                if (descriptor.ExpirationTime > 0)
                {
                    return DateTime.UtcNow.AddSeconds(descriptor.ExpirationTime);
                }
                return null;
            }
            XmlNode node = record.SelectSingleNode(descriptor.ExpirationXPath);
            if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
            {
                return null;
            }
            string text = node.InnerText.Trim();
            var type = descriptor.ExpirationType ?? DataRecordDescriptor.TimeFormat.Epoch;
            if (type == DataRecordDescriptor.TimeFormat.Epoch)
            {
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(double.Parse(text, CultureInfo.InvariantCulture));
            }
            DateTime time = DateTime.ParseExact(text, descriptor.ExpirationFormat ?? "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None);
            switch (type)
            {
                case DataRecordDescriptor.TimeFormat.UTC:
                    return DateTime.SpecifyKind(time, DateTimeKind.Utc);
                case DataRecordDescriptor.TimeFormat.Eastern:
                    return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), EasternTime());
                default:
                    return DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();
            }
        }

        private static TimeZoneInfo EasternTime()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            }
        }

        private void Forget(string dataType)
        {
            lock (cache)
            {
                foreach (string key in cache.Keys.Where(k => k.StartsWith(dataType + "\n")).ToList())
                {
                    cache.Remove(key);
                }
            }
        }

        private IDalStore GetStore(string dataType)
        {
            IDalStore store;
            string dbFile = System.IO.Path.Combine(Config.DataAccessLayerRoot, dataType);
            lock (stores)
            {
                if (stores.TryGetValue(dbFile, out store)) return store;
            }
            switch (dataType)
            {
                case "system":
                case "identity":
                case "event":
                    store = new SysInfoStore(dataType);
                    break;
                default:
                    DataDescriptor descriptor = DataDescriptor.CreateFromDataType(dataType);
                    if (descriptor is DataRecordDescriptor)
                    {
                        lock (recordStores)
                        {
                            if (!recordStores.TryGetValue(dbFile, out store))
                            {
                                System.IO.Directory.CreateDirectory(Config.DataAccessLayerRoot);
                                store = new SqliteStore(dataType, (DataRecordDescriptor)descriptor);
                                recordStores[dbFile] = store;
                            }
                        }
                    }
                    else if (descriptor is DataViewDescriptor)
                    {
                        store = dataType == "LocalBackgroundImage"
                            ? new BackgroundImageDataView((DataViewDescriptor)descriptor)
                            : new DalViewStore((DataViewDescriptor)descriptor);
                    }
                    else
                    {
                        throw new DataAccessException("unknown data type '{0}': it has no record or view descriptor", dataType);
                    }
                    break;
            }
            store.Init(this);
            lock (stores)
            {
                stores[dbFile] = store;
            }
            return store;
        }
    }
}
