using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util.DataAccess;


namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Contains methods to process HTRecord records.
    /// </summary>
    public static class HurricaneTrackerProcessor
    {
        private const string HT_RECORD_TYPE = "DerivedHTRecord";
        
        /// <summary>
        /// Merges a new hurricane tracker record with the cached records, renumbers their index nodes and stores them.
        /// </summary>
        public static void ProcessHTRecord(XmlDocument docNewRecord)
        {
            try
            {
                DataAccess.DataAccessLayer dal = new DataAccess.DataAccessLayer();

                XmlDocument xmlNewDoc = new XmlDocument();

                // The new record is read from Data/DerivedHTRecord while cached records are read
                // from DerivedHTRecord, because the cache stores each record as its own root
                // element.
                XmlNode htStrmIdNode = docNewRecord.SelectSingleNode("Data/DerivedHTRecord/HTHdr/HTStrmId");
                string strHTStrmId = htStrmIdNode.FirstChild.Value;
                string strHTStrmNm = htStrmIdNode.Attributes["HTStrmNm"].Value;
                // Prefixing "*" anchors the name checks to the start, after upper-casing, so
                // "Hurricane Ana" passes and "Post-Tropical Storm" does not.
                string strHTStrmNm_checkVal = string.Concat("*", strHTStrmNm.ToUpper());

                bool doesNewRecordContainValidHT = ((strHTStrmNm_checkVal.StartsWith("*TROPICAL DEPRESSION")) || (strHTStrmNm_checkVal.StartsWith("*TROPICAL STORM")) || (strHTStrmNm_checkVal.StartsWith("*HURRICANE")));


                XmlElement parent = docNewRecord.DocumentElement;   // Explicitly get the parent element (<Data>)
                // A shallow import copies only the <Data> element; its children are added below,
                // so the stored set is cached records plus at most the one new record.
                XmlNode importNode = xmlNewDoc.ImportNode(parent, false);   // Import the parent element node from docNewRecord
                xmlNewDoc.AppendChild(importNode);  // Add the parent after importing to xmlNewDoc

                // Get cached HTRecords
                List<string> keyList = dal.GetDataKeysList(HT_RECORD_TYPE);

                foreach (string key in keyList)
                {
                    XmlDocument v = dal.Get(HT_RECORD_TYPE, key);
                    if (v != null && v.HasChildNodes)
                    {
                        XmlNode tmpNode = v.SelectSingleNode("DerivedHTRecord/HTHdr/HTStrmId");
                        string curHtStrmId = tmpNode.FirstChild.Value;
                        // A cached record with the new storm id is always dropped, even when the
                        // new record fails the name check, so a storm that has lost depression,
                        // storm or hurricane status leaves the cache.
                        if (curHtStrmId != strHTStrmId)     // Add cached HTRecords that don't already exists in the current document
                        {
                            XmlNode curNode = xmlNewDoc.ImportNode(v.FirstChild, true);
                            importNode.AppendChild(curNode);
                        }
                    }
                }

                if (doesNewRecordContainValidHT)
                {
                    XmlNode newNode = xmlNewDoc.ImportNode(docNewRecord.SelectSingleNode("Data/DerivedHTRecord"), true);
                    importNode.AppendChild(newNode);
                }

                XDocument xDoc = XDocument.Load(new XmlNodeReader(xmlNewDoc));
                uint indexVal = 0;
                // Generate the "index" node for each HTRecord node
                IOrderedEnumerable<XElement> orderedDataHTCollection = xDoc.Element("Data").Elements(HT_RECORD_TYPE).Elements("HTHdr").OrderBy(x => x.Element("HTStrmId").Value);
                foreach (XElement elemHTHdr in orderedDataHTCollection)
                {
                    XElement indexNode = elemHTHdr.Parent.Element("index");
                    if (indexNode != null)
                    {
                        indexNode.Value = indexVal.ToString();
                    }
                    else
                    {
                        XElement newIndexNode = new XElement("index");
                        newIndexNode.Value = indexVal.ToString();
                        // AddFirst puts a new index ahead of HTHdr, matching where existing index
                        // nodes are expected.
                        elemHTHdr.Parent.AddFirst(newIndexNode);
                    }
                    indexVal += 1;
                }

                // Delete must come after every cached record has been read above; calling it
                // earlier would lose the records being merged.
                dal.Delete(HT_RECORD_TYPE);   // Delete existing HTRecords from cache before storing latest copy of cache with updates so <index> nodes can be auto-generated

                XmlDocument doc = new XmlDocument();
                doc.Load(xDoc.CreateReader());

                dal.StoreData(doc);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers never see an exception. A
                // failure after the delete leaves the cache empty until the next record arrives.
                Log.Error(string.Format("Error in HurricaneTrackerProcessor - {0}", ex.Message), ex);
            }
        }
    }
}
