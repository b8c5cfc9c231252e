/*
 * Refreshes stored records from the command line by rewriting their processing time and day
 * labels. Main loads the configuration, then either handles one record type and key from the
 * arguments or, with "/all", runs a fixed key list through three record types. Each record goes
 * through UpdateRecord, which fetches it as XML from the data access layer, passes it to
 * UpdateProcessTimes to rewrite values taken from DataViewTimes, and stores it back. The static
 * label lists are filled by LoadValidTimes, which UpdateProcessTimes calls before reading them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;

namespace RefreshData
{
    public class Program
    {
        /// <summary>
        /// Key list used only by the "/all" path; Main fills it once, and each of the three record
        /// types then walks the same keys.
        /// </summary>
        static List<string> keyRecords = new List<string>();

        /// <summary>
        /// Display usage message and exit.
        /// </summary>
        private static void ShowUsage()
        {
            System.Console.WriteLine();
            System.Console.WriteLine("Usage: DataRefresh {RecordType} {key}");
            System.Console.WriteLine();
        }

        /// <summary>
        /// Initializes the valid time strings.
        /// </summary>
        static private List<string> DFRecordTimes = new List<string>();
        /// <summary>
        /// Label list for records with prefix "DH"; the position of a label matches the position of
        /// a "locValDay" node in the record.
        /// </summary>
        static private List<string> DHRecordTimes = new List<string>();
        static private List<string> DDRecordTimes = new List<string>();
        /// <summary>
        /// Appends the label strings used as keys into the DataViewTimes dictionary: nine for DF,
        /// forty-eight for DH and ten for DD, each in node order.
        /// </summary>
        private static void LoadValidTimes()
        {
            DFRecordTimes.Add("DayPlusZero");
            DFRecordTimes.Add("DayPlusOne");
            DFRecordTimes.Add("DayPlusTwo");
            DFRecordTimes.Add("DayPlusThree");
            DFRecordTimes.Add("DayPlusFour");
            DFRecordTimes.Add("DayPlusFive");
            DFRecordTimes.Add("DayPlusSix");
            DFRecordTimes.Add("DayPlusSeven");
            DFRecordTimes.Add("DayPlusEight");

            DHRecordTimes.Add("HourPlusZero");
            DHRecordTimes.Add("HourPlusOne");
            DHRecordTimes.Add("HourPlusTwo");
            DHRecordTimes.Add("HourPlusThree");
            DHRecordTimes.Add("HourPlusFour");
            DHRecordTimes.Add("HourPlusFive");
            DHRecordTimes.Add("HourPlusSix");
            DHRecordTimes.Add("HourPlusSeven");
            DHRecordTimes.Add("HourPlusEight");
            DHRecordTimes.Add("HourPlusNine");
            DHRecordTimes.Add("HourPlusTen");
            DHRecordTimes.Add("HourPlusEleven");
            DHRecordTimes.Add("HourPlusTwelve");
            DHRecordTimes.Add("HourPlusThirteen");
            DHRecordTimes.Add("HourPlusFourteen");
            DHRecordTimes.Add("HourPlusFifteen");
            DHRecordTimes.Add("HourPlusSixteen");
            DHRecordTimes.Add("HourPlusSeventeen");
            DHRecordTimes.Add("HourPlusEightteen");
            DHRecordTimes.Add("HourPlusNineteen");
            DHRecordTimes.Add("HourPlusTwenty");
            DHRecordTimes.Add("HourPlusTwentyOne");
            DHRecordTimes.Add("HourPlusTwentyTwo");
            DHRecordTimes.Add("HourPlusTwentyThree");
            DHRecordTimes.Add("HourPlusTwentyFour");
            DHRecordTimes.Add("HourPlusTwentyFive");
            DHRecordTimes.Add("HourPlusTwentySix");
            DHRecordTimes.Add("HourPlusTwentySeven");
            DHRecordTimes.Add("HourPlusTwentyEight");
            DHRecordTimes.Add("HourPlusTwentyNine");
            DHRecordTimes.Add("HourPlusThirty");
            DHRecordTimes.Add("HourPlusThirtyOne");
            DHRecordTimes.Add("HourPlusThirtyTwo");
            DHRecordTimes.Add("HourPlusThirtyThree");
            DHRecordTimes.Add("HourPlusThirtyFour");
            DHRecordTimes.Add("HourPlusThirtyFive");
            DHRecordTimes.Add("HourPlusThirtySix");
            DHRecordTimes.Add("HourPlusThirtySeven");
            DHRecordTimes.Add("HourPlusThirtyEight");
            DHRecordTimes.Add("HourPlusThirtyNine");
            DHRecordTimes.Add("HourPlusForty");
            DHRecordTimes.Add("HourPlusFortyOne");
            DHRecordTimes.Add("HourPlusFortyTwo");
            DHRecordTimes.Add("HourPlusFortyThree");
            DHRecordTimes.Add("HourPlusFortyFour");
            DHRecordTimes.Add("HourPlusFortyFive");
            DHRecordTimes.Add("HourPlusFortySix");
            DHRecordTimes.Add("HourPlusFortySeven");

            DDRecordTimes.Add("DayPlusZero");
            DDRecordTimes.Add("DayPlusOne");
            DDRecordTimes.Add("DayPlusTwo");
            DDRecordTimes.Add("DayPlusThree");
            DDRecordTimes.Add("DayPlusFour");
            DDRecordTimes.Add("DayPlusFive");
            DDRecordTimes.Add("DayPlusSix");
            DDRecordTimes.Add("DayPlusSeven");
            DDRecordTimes.Add("DayPlusEight");
            DDRecordTimes.Add("DayPlusNine");
        }

        /// <summary>
        /// Updates times for each of the data<Type>RecordTimes 
        /// </summary>
        private static void UpdateProcessTimes(XmlDocument doc, string prefix)
        {
            // The two-letter prefix picks the element names, so "DD" gives "DDHdr/procTm" here and
            // "DDData/locValDay" below, relative to the document root.
            string baseProcTime = String.Format(@"{0}Hdr/procTm", prefix);
            XmlElement root = doc.DocumentElement;
            XmlNode node = root.SelectSingleNode(baseProcTime);
            // Stamps local time as fourteen digits, year down to second. SelectSingleNode returns
            // null when the path is missing, which makes this line throw.
            node.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");

            string locPath = String.Format(@"{0}Data/locValDay", prefix);

            // Values come from a dictionary keyed by the label strings, so a label that is not in
            // it makes the indexer throw KeyNotFoundException.
            Dictionary<string, string> dataViewTimes = (Dictionary<string, string>)DataViewTimes.BuildDataViewTimes();
            // Counts the "locValDay" nodes visited, so the nth node is given the nth label of its
            // record type's list.
            int index = 0; // lazy textual look-up of the valid values ...
            LoadValidTimes();
            XmlNodeList nodes = root.SelectNodes(locPath);
            foreach( XmlNode daysNode in nodes)
            {
                switch(prefix)
                {
                    // MO records keep their day values; only the "procTm" update above applies to
                    // them.
                    case("MO"):
                        break;
                    case("DF"):
                        daysNode.InnerText = dataViewTimes[DFRecordTimes[index]]; 
                        break;
                    case("DH"):
                        daysNode.InnerText = dataViewTimes[DHRecordTimes[index]];
                        break;
                    case("DD"):
                        // DD nodes do not map one-to-one: indexes 0 and 1 both take DayPlusZero,
                        // indexes 2 and 3 take DayPlusOne, and from index 4 on the node takes the
                        // label two places back, so index 4 gives DayPlusTwo and index 5 gives
                        // DayPlusThree.
                        if (index == 0) 
                            daysNode.InnerText = dataViewTimes[DDRecordTimes[0]];
                        else if (index == 1)
                            daysNode.InnerText = dataViewTimes[DDRecordTimes[0]];
                        else if (index == 2 || index == 3)
                            daysNode.InnerText = dataViewTimes[DDRecordTimes[1]];
                        else
                            daysNode.InnerText = dataViewTimes[DDRecordTimes[index - 2]];
                        break;
                    default:
                        // Prints once per "locValDay" node; the header time has already been
                        // changed in the document.
                        System.Console.WriteLine("UNSUPPORTED RECORD TYPE '{0}'. CANNOT UPDATE (YET).", root);
                        break;
                }
                // Advanced in every case, including MO and unknown prefixes, so the index always
                // equals the node's position.
                index++;
            }
        }

        /// <summary>
        /// Only record descriptors are fetched and stored again; view descriptors just print a
        /// message, and any other descriptor throws.
        /// </summary>
        private static void UpdateRecord(string recordType, string key)
        {
            DataDescriptor descriptor = DataDescriptor.CreateFromDataType(recordType);
            if (descriptor is DataRecordDescriptor)
            {
                DataAccessLayer dal = new DataAccessLayer();
                XmlDocument doc = dal.Get(recordType, key);
                // Taken only after the descriptor is known to be a record, so "DHRecord" becomes
                // "DH" here; a type shorter than two characters makes Substring throw.
                string prefix = recordType.Substring(0, 2);
                // A null result means nothing is stored under that type and key, so only a message
                // is printed and nothing is written.
                if (doc != null)
                {
                    UpdateProcessTimes(doc, prefix);
                    // Storing happens only after both the header time and the day nodes have been
                    // changed in memory.
                    dal.Store(doc);
                }
                else
                {
                    System.Console.WriteLine("No Record exists with that type ({0}) and key ({1}). Cannot update.", recordType, key);
                }
            }
            else if (descriptor is DataViewDescriptor)
            {
                System.Console.WriteLine("DataViews ({0}) cannot be updated. Views do not expire", recordType);
            }
            else
                throw new ArgumentException("Unrecognized Data Type: {0}", recordType);
        }

        /// <summary>
        /// Accepts "/all", or a record type followed by a key; arguments after the second are
        /// ignored.
        /// </summary>
        private static void Main(string[] args)
        {
            bool all = false;
            // The install tree is the working folder, as for the services.
            Config.LoadConfigFile(System.IO.Path.Combine("Config", "I2AppConfig.xml"));
            if (args.Length == 0)
            {
                ShowUsage();
                return;
            }
            else if (args.Length == 1 && args[0].Equals("/all")){
                 all = true;
            }

            string recordType;
            if (all)
            {
                // Each key is sent to UpdateRecord once per record type, so six keys across three
                // types give eighteen calls.
                keyRecords.Add("72227016");
                keyRecords.Add("72227024");
                keyRecords.Add("72311000");
                keyRecords.Add("72219020");
                keyRecords.Add("72227000");
                keyRecords.Add("72206041");

                // Types are handled in the order DD, DH, DF, and each type goes through every key
                // before the next type starts.
                recordType = "DDRecord";
                foreach (string locKey in keyRecords) {
                    System.Console.WriteLine("Updating {0} record with coopId {1}", recordType, locKey);
                    UpdateRecord(recordType, locKey);
                }
                
                recordType = "DHRecord";
                foreach (string locKey in keyRecords)
                {
                    System.Console.WriteLine("Updating {0} record with coopId {1}", recordType, locKey);
                    UpdateRecord(recordType, locKey);
                }
                recordType = "DFRecord";
                foreach (string locKey in keyRecords)
                {
                    System.Console.WriteLine("Updating {0} record with coopId {1}", recordType, locKey);
                    UpdateRecord(recordType, locKey);
                }
            }
            else
            {
                string key;

                // A missing second argument is caught here as IndexOutOfRangeException and turned
                // into the usage message.
                try
                {
                    recordType = args[0];
                    key = args[1];
                }
                catch (System.IndexOutOfRangeException e)
                {
                    System.Console.WriteLine("Command line error: {0}", e);
                    ShowUsage();
                    return;
                }
                UpdateRecord(recordType, key);
            }
            // Reached only after updates have run; the early returns above skip this pause.
            // ReadLine waits for Enter, not for any single key.
            System.Console.WriteLine("Press Any Key to Finish");
            System.Console.ReadLine();
        }
    }
}
