using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.AirportDelay
{
    /// <summary>
    /// Ranks every stored airport delay record into sort groups and stores the chosen top airports
    /// as one comma-separated "indexes" record. Each incoming record is stored first, so it is part
    /// of the ranking it triggers.
    /// </summary>
    public static class AirportDelayProcessor
    {
        #region Private Constants
        /// <summary>
        /// Total delay must exceed this many seconds (840 = 14 minutes) before an airport counts as
        /// having flight delays; exactly 840 does not count.
        /// </summary>
        private const int MAX_DELAY_SECS   = 840;        // 14 min
        /// <summary>
        /// Airports whose configured priority is at or below this value are core airports and
        /// always sort into the first group, whatever their delay data says.
        /// </summary>
        private const int MAX_CORE_SLOTS   = 10;
        /// <summary>
        /// Group value for airports with nothing to report. It only has to be larger than every
        /// SortCriteria value so these airports sort last.
        /// </summary>
        private const int MAX_INDEX        = 999;
        #endregion

        #region Private Enumerations
        /// <summary>
        /// Ascending values give the group order, most important group first. Reordering the
        /// members changes which airports reach the top list.
        /// </summary>
        private enum SortCriteria
            {
            CORE = 0,
            CLOSED,
            EXCESS_CANCELLATIONS,
            FLIGHT_DELAYS
            }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// Decides if each received AirportDelay document should be used for I2 data, and if so, adds it to the 
        /// AirportDelayIndexes document in the database
        /// </summary>
        /// <param name="docAirportDelayRecord">The XML document containing airport delay data for one airport</param>
        public static void ProcessAirportDelayRecord(XmlDocument docAirportDelayRecord)
            {
            DataAccessLayer dal = new DataAccessLayer();

            // Put the received AirportDelay document into the database
            dal.StoreData(docAirportDelayRecord);

            // The record has already been stored before this point, so a failure below leaves it
            // in the database even though the index record is not updated.
            try
                {
                // Process received AirportDelay document

                // Get configuration information
                AirportDelayConfig config = new AirportDelayConfig();

                // Make sure there's something in the airports section of the config 
                if (config.Airports.Count() == 0)
                    {
                    Log.Error("Airport config file has no airports!");
                    return;
                    }

                // Create a temporary dictionary to hold key-sort criteria index value pairs, 
                // where the sort criteria index values represent:
                //    - Core airports (index = SortCriteria.CORE)
                //    - Closed airports (index = SortCriteria.CLOSED)
                //    - Airports with excess cancellations (index = SortCriteria.EXCESS_CANCELLATIONS)
                //    - Airports with flight delays (index = SortCriteria.FLIGHT_DELAYS)
                //    - Airports with nothing to report (index = MAX_INDEX)
                Dictionary<string, int> dictUnsortedAirports = new Dictionary<string, int>();

                // Get list of AirportDelay keys 
                List<string> lstAirportDelayKeys = dal.GetDataKeysList("AirportDelays");

                // For each key:
                //    See if its airport is a core airport, closed, has excess cancellations, has flight delays
                //    Record which and put the sort criteria index into a temp dictionary
                foreach (string key in lstAirportDelayKeys)
                    {
                    // Every key is looked up in config.Airports below. A stored key with no config
                    // entry throws, and the whole run fails through the outer catch.
                    XmlDocument docStoredAirportDelayData = dal.Get("AirportDelays", key);

                    if (docStoredAirportDelayData != null)
                        {
                        XDocument xDoc = XDocument.Load(new XmlNodeReader(docStoredAirportDelayData));

                        if (xDoc != null)
                            {
                            XElement xElemAirportDelay = xDoc.Element("AirportDelays");

                            // If it's a core airport, give it a small value (SortCriteria.CORE)
                            if (config.Airports[key].Priority <= MAX_CORE_SLOTS)
                                dictUnsortedAirports[key] = (int) SortCriteria.CORE;

                            // If this airport is closed, give it a small value (SortCriteria.CLOSED)
                            else if (AirportIsClosed(xElemAirportDelay))
                                 dictUnsortedAirports[key] = (int) SortCriteria.CLOSED;

                            // If this airport has excess cancellations, give it a small value (SortCriteria.EXCESS_CANCELLATIONS)
                            else if (AirportHasExcessFlightCancellations(config, xElemAirportDelay))
                                dictUnsortedAirports[key] = (int) SortCriteria.EXCESS_CANCELLATIONS;

                            // If there are flight delays at this airport, give it a medium value (SortCriteria.FLIGHT_DELAYS)
                            else if (AirportHasFlightDelays(xElemAirportDelay))
                                dictUnsortedAirports[key] = (int) SortCriteria.FLIGHT_DELAYS;

                            // The airport is a non-core airport, is not closed, has no excess flight cancellations, and has no flight delays.  
                            // Give it a large value (MAX_INDEX) so it will sort to the bottom of the list
                            else
                                dictUnsortedAirports[key] = MAX_INDEX;
                           }
                        }
                    }

                // Make sure the unsorted list has something in it
                if (dictUnsortedAirports.Count() == 0)
                    {
                    Log.Info("Dictionary empty. Nothing to do.");
                    return;
                    }

                // Sort so core airports come first, then closed airports, then airports with excess cancellations,
                // then airports with delays, then all other airports.
                // Within each group, sort by priority.
                // Finally, select the top NumberOfTopAirports airports and order them by airport code.

                // Change the dictionary of sort criteria index-airport items into a list of type KeyValuePair<string,int>, 
                // and sort it in ascending order based on the index, then based on priority, then take the top "x" airports
                // ordered by airport code.
                List<KeyValuePair<string, int>> sortedList = dictUnsortedAirports.OrderBy(a => a.Value).
                                                                                  ThenBy(a => config.Airports[a.Key].Priority).
                                                                                  Take(config.NumberOfTopAirports).
                                                                                  OrderBy(a => config.Airports[a.Key].AirportCode).
                                                                                  ToList();
                    

                // Make sure the airport list has something in it
                if (sortedList == null || sortedList.Count() == 0)
                    {
                    Log.Info("Top {0} airport list empty. Nothing to do.", config.NumberOfTopAirports.ToString());
                    return;
                    }

                // If the number of airports selected is less than the top airport count, though, pull the 
                // index count back to the number of slots that need to be displayed...
                
                // Get the number of slots needed for the AirportDelay cluster to display info
                int indexesNeeded = sortedList.Count() - (sortedList.Count() % 4);
                // Counts are rounded down to a multiple of 4 to fill whole display columns. For
                // example, 10 selected airports gives 10 - 10 % 4 = 8, and 3 gives 0, which ends
                // the run with no index update.
                if (indexesNeeded < config.NumberOfTopAirports)
                    {
                    // Only keep as many as will fill the columns for the delay cluster
                    sortedList = sortedList.OrderBy(a => a.Value).
                                            ThenBy(a => config.Airports[a.Key].Priority).
                                            Take(indexesNeeded).
                                            OrderBy(a => config.Airports[a.Key].AirportCode).
                                            ToList();

                    // Make sure the airport list has something in it
                    if (sortedList.Count() == 0)
                        {
                        Log.Info("Top {0} airport list empty. Nothing to do.", config.NumberOfTopAirports.ToString());
                        return;
                        }
                    }

                // Create a comma delimited string consisting of the top airport keys
                string strTopAirports = string.Join(",", sortedList.Select(a => a.Key).ToList());
            
                // Put results back into the AirportDelayIndex dataset only if the result is good... 
                if (!string.IsNullOrEmpty(strTopAirports))
                    {
                    // Create string representing AirportDelayIndexes document
                    string docAirportDelayIndexes = string.Format("<Data type='AirportDelayIndexes'>" + 
                                                                  "<AirportDelayIndexes>" + 
                                                                  "<key>indexes</key>" + 
                                                                  "<indexes>{0}</indexes>" +
                                                                  "</AirportDelayIndexes></Data>", 
                                                                  strTopAirports);
                        
                    // Create XmlDocument out of that string
                    XmlDocument xmlAirportDelayIndexesDoc = new XmlDocument();
                    // Airport keys are inserted into the XML text without escaping. A key
                    // containing '<' or '&' makes LoadXml throw.
                    xmlAirportDelayIndexesDoc.LoadXml(docAirportDelayIndexes);

                    // Put the AirportDelayIndex document into the database
                    dal.StoreData(xmlAirportDelayIndexesDoc);
                    }

                // This message is logged only when the list was cut down. When indexesNeeded is
                // not below the configured count, it reports that count, not the number of
                // airports stored.
                if (indexesNeeded > 0)
                    {
                    Log.Debug("Updated index record for {0} airports", indexesNeeded);
                    }
                }

            catch (Exception ex)
                {
                // Only the message and stack trace of the original exception are kept, so callers
                // cannot catch a specific exception type from here.
                throw new Exception(string.Format("AirportDelayProcessor - error in ProcessAirportDelayRecord - message = {0}, stack trace = {1}",
                                                    ex.Message, ex.StackTrace));
                }

            }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Determines if an airport is closed
        /// </summary>
        /// <param name="node">XElement node containing airport delay document info</param>
        /// <returns>bool indicating airport is closed or not</returns>
        private static bool AirportIsClosed(XElement node)
            {

            // The first closure entry found, matched by category or by a reason mentioning
            // "closure", must have a positive delay_sec for the airport to count as closed.
            int val = GetXElementIntValue(node, "delays/reasons_all/delay[category = 'airport closure' or contains(reason,'closure')]/delay_sec");

            if (val > 0)
                return true;
                                
            return false;
            }

        /// <summary>
        /// Looks at an airport's flight cancellations to see if it has excess ones
        /// </summary>
        /// <param name="config">AirportDelayConfig object containing configuration information</param>
        /// <param name="elem">XElement node containing airport delay document info</param>
        /// <returns>bool indicating excess cancellations or not</returns>
        private static bool AirportHasExcessFlightCancellations(AirportDelayConfig config, XElement elem)
            {

            int arrivalCancellations   = GetXElementIntValue(elem, "arrival/cancellations");
            int departureCancellations = GetXElementIntValue(elem, "departure/cancellations");

            int percentArrivalCancelled   = GetXElementIntValue(elem, "arrival/percentage_cancelled");
            int percentDepartureCancelled = GetXElementIntValue(elem, "departure/percentage_cancelled");

            // Any one of the four tests is enough. Each is a strict greater-than, so a value equal
            // to its threshold does not count as excess.
            if (percentArrivalCancelled   > config.CanceledFlightsPercentageThreshold ||
                arrivalCancellations      > config.NumberOfCanceledFlightsThreshold   ||
                percentDepartureCancelled > config.CanceledFlightsPercentageThreshold ||
                departureCancellations    > config.NumberOfCanceledFlightsThreshold)
                {
                return true;
                }

            return false;
            }

        /// <summary>
        /// Looks for records that need to be included in airport delay processing...
        /// </summary>
        /// <param name="elem">XElement node containing airport delay document info</param>
        /// <returns>bool to indicate if any delay records exist or not</returns>
        private static bool AirportHasFlightDelays(XElement elem)
            {
            // Get the overall level of delays in seconds
            if (GetXElementIntValue(elem, "delays/delay_sec") > MAX_DELAY_SECS)   
                {
                return true;
                }

            return false;
            }

        /// <summary>
        /// Gets the integer value of a specified node's path, if present
        /// </summary>
        /// <param name="node">XElement node containing airport delay document info</param>
        /// <param name="path">XPath specifying the node to work on</param>
        /// <returns>Integer containing result</returns>
        private static int GetXElementIntValue(XElement node, string path)
            {
            XElement elem = node.XPathSelectElement(path);
            // A missing element reads as 0, so an absent field never triggers a group. A present
            // but non-numeric or empty value makes Convert.ToInt32 throw.
            int val = elem == null ? 0 : Convert.ToInt32(elem.Value);

            return val;
            }

        /// <summary>
        /// Gets the string value of a specified node's path, if present
        /// </summary>
        /// <param name="node">XElement node containing airport delay document info</param>
        /// <param name="path">XPath specifying the node to work on</param>
        /// <returns>String containing result</returns>
        private static string GetXElementValue(XElement node, string path)
            {
            XElement elem = node.XPathSelectElement(path);
            string val = elem == null ? string.Empty : elem.Value;

            return val;
            }

        /// <summary>
        /// Gets the inner text of a specified node's path, if present
        /// </summary>
        /// <param name="node">XmlNode node containing airport delay document info</param>
        /// <param name="path">XPath specifying the node to work on</param>
        /// <returns>string containing result</returns>
        private static string GetNodeValue(XmlNode node, string path)
            {
            XmlNode n = node.SelectSingleNode(path);
            string val = n == null ? string.Empty : n.InnerText;

            return val;
            }
        #endregion
        }
    }
