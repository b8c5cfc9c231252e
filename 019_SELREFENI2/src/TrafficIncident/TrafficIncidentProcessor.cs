using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using SELREFEN.Util.Logging;
using System.Globalization;

using SELREFEN.I2.Util;

namespace SELREFEN.I2.TrafficIncident
{
	public static class TrafficIncidentProcessor
    {
        /// <summary>
        /// short_desc values longer than this are only logged as warnings. They are trimmed but not
        /// truncated.
        /// </summary>
        private const short MAX_SHORT_DESC_LENGTH = 85;

        /// <summary>
        /// Returns a new document whose root is a shallow copy of the feed root. At most
        /// NumberToStore matching DerivedTNRecord nodes are appended, each tagged with an index
        /// element. Any failure is rethrown as a plain Exception carrying the original message and
        /// stack trace.
        /// </summary>
        public static XmlDocument GetPrioritizedIncidents(XmlDocument docOrigIncidents)
        {
            Log.Info("TrafficIncidentProcessor - Begin");

            // Get the traffic incident configuration
            TrafficIncidentConfig config = new TrafficIncidentConfig();

            // Create destination XML Document
            XmlDocument docDest = new XmlDocument();
            XPathNavigator navSrc = docOrigIncidents.CreateNavigator();

            // Put namespace support in the XPath Search and LocLat and LocLon args
            try
            {
                double locLat = config.LocLat;
                double locLon = config.LocLon;
                Log.Info("TrafficIncidentProcessor - Primary Location lat/long={0},{1}", locLat, locLon);

                XsltArgumentList varList = new XsltArgumentList();
                // These are bound as XPath variables $locLat and $locLon, so the compiled
                // expressions can pass the location to GetIncidentDistance.
                varList.AddParam("locLat", String.Empty, locLat);
                varList.AddParam("locLon", String.Empty, locLon);

                TrafficIncidentXPathExtensions.CustomContext cntxt = new TrafficIncidentXPathExtensions.CustomContext(new NameTable(), varList);
                // The prefix must match the one used in the XPath strings below, or compilation
                // fails with an unknown function.
                cntxt.AddNamespace("Extensions", "http://xpathExtensions");

                // Select ALL incidents within primary radius
                string xpathSearch = String.Format(@"//DerivedTNRecord[Extensions:GetIncidentDistance(., $locLat, $locLon) <= {0}]", config.PrimaryRadius);
                XPathExpression xpathExprAll = XPathExpression.Compile(xpathSearch);
                xpathExprAll.SetContext(cntxt);

                XmlElement feed = docOrigIncidents.DocumentElement;
                // A shallow import keeps the root's attributes but no records. Only the chosen
                // incidents are appended later.
                XmlNode root = docDest.ImportNode(feed, false); // false for shallow copy, we don't need to copy children over here (incidents)
                docDest.AppendChild(root);

                // The value goes 1 for the primary pass and 2 for the secondary pass. The same
                // value is stored as RadiusIndex, so primary matches sort ahead.
                int i = 0; // index to indicate the radius range indicator, 0=1st radius, 1=2nd radius
                bool hasDetectedFinalRecording = false;

                Dictionary<string, TrafficIncidentRecord> dictIncidentsToKeep = new Dictionary<string, TrafficIncidentRecord>();

                bool doesNodeSatisfyCriteria = false;
                string currentRadiusCriterion = "";

                // First try to get all incidents within the primary radius
                // If total from the primary radius is less than what we store (3), 
                //      then check secondary radius
                // If both are < what we store (3), then keep them all
                while (!hasDetectedFinalRecording && (i < TrafficIncidentConfig.NUM_RADII))
                {
                    // j is both the position in ConfigCriteria and the stored CriterionIndex, so
                    // config order decides priority within a radius.
                    int j = 0;
                    i++;
                    Log.Info("TrafficIncidentProcessor - Total of {0} incident(s) found within {1} mile radius", navSrc.Select(xpathExprAll).Count, (i == 1) ? config.PrimaryRadius : config.SecondaryRadius);

                    // Run through the criteria
                    while (!hasDetectedFinalRecording && (j < config.ConfigCriteria.Length))
                    {
                        currentRadiusCriterion = config.GetCriterion(j);
                        
                        // Nodes that are no longer in range or no longer match are simply skipped.
                        // Any exception from the criterion check ends the whole run.
                        foreach (XPathNavigator nodeXPath in navSrc.Select(xpathExprAll))
                        {
                            double criteriaRanking = 0.0;
                            
                            // Process each node to see if it satisfies the given criteria, 
                            // and keep track of "ranking" within certain criteria - eg, within "Sev4", we may want to know
                            // within "Sev4" which incident is closest to the motorist (prioritize by distance)
                            doesNodeSatisfyCriteria = DoesNodeSatisfyCriterion(currentRadiusCriterion, locLat, locLon, nodeXPath, config, out criteriaRanking);
                            
                            // Log the node, whether or not it has satisfied the criterion
                            LogIncidentNode(nodeXPath, String.Format("Incident Found within {0} mile radius" + 
                                                            (doesNodeSatisfyCriteria? " ***satisfying*** criteria {1}, ranking={2}" : " NOT satisfying criteria {1}"), 
                                                            (i == 1) ? config.PrimaryRadius : config.SecondaryRadius, 
                                                            currentRadiusCriterion, 
                                                            criteriaRanking),
                                                            true);
                            
                            if (doesNodeSatisfyCriteria)
                            {
                                // We need to do a minor check to ensure our short_desc isn't longer than 85 chars, 
                                // otherwise it will sometimes lead to a buffer overflow in AED
                                foreach (XPathNavigator shortDescXPath in nodeXPath.Select("incident/short_desc"))
                                {
                                    string currShortDesc = shortDescXPath.Value.Trim();
                                    // The trimmed text is written back to the source node, so the
                                    // copy imported below carries it.
                                    shortDescXPath.SetValue(currShortDesc);
                                    
                                    // always log when there is a warning, so we can properly gauge when we 
                                    // need to make the "short_desc" longer
                                    if(currShortDesc.Length > MAX_SHORT_DESC_LENGTH)
                                    {
                                        Log.Warning("Incident with short description '{0}' longer than {1} chars found.", currShortDesc, MAX_SHORT_DESC_LENGTH);                                        
                                    }
                                }
                                
                                //After initial filtering, go get the original node and ***append*** it & its entire subtree to the new destination document
                                XmlNode src = (XmlNode)nodeXPath.UnderlyingObject;
                                // The import happens before the duplicate check, so a node copied
                                // for an ID that is already kept is just discarded.
                                XmlNode dest = docDest.ImportNode(src, true); // true for deep copy, we want to copy all the children here (incidents)

                                string incidentId = GetIncidentNodeValue(nodeXPath, "incident_id");
                                TrafficIncidentRecord currIncidentRecord = new TrafficIncidentRecord(dest, i, j, criteriaRanking);
                                
                                // The first match wins. The secondary radius includes the primary
                                // one, so an incident keeps its earliest radius and criterion
                                // indexes and is not overwritten by later ones.
                                if(!dictIncidentsToKeep.ContainsKey(incidentId))
                                {
                                    dictIncidentsToKeep.Add(incidentId, currIncidentRecord);
                                }                                
                            }
                        }                        

                        j++;                                                
                    }

                    // If we found a lot of incidents within the primary radius, then stop searching the secondary radius
                    if (dictIncidentsToKeep.Count >= config.NumberToStore)
                    {
                        hasDetectedFinalRecording = true;
                    }
                    // If we still haven't found the minimum amount, then go on to the secondary radius distance and continue
                    else if (i < TrafficIncidentConfig.NUM_RADII)
                    {
                        // Select ALL incidents within secondary radius
                        xpathSearch = String.Format(@"//DerivedTNRecord[Extensions:GetIncidentDistance(., $locLat, $locLon) <= {0}]", config.SecondaryRadius);
                        XPathExpression xpathExprSecondaryRadius = XPathExpression.Compile(xpathSearch);
                        xpathExprSecondaryRadius.SetContext(cntxt);
                        xpathExprAll = xpathExprSecondaryRadius;
                    }
                    
                    Log.Info("TrafficIncidentProcessor - {0} incident(s) found that satisfy criteria within {1} mile radius", 
                        dictIncidentsToKeep.Count, 
                        (i == 1) ? config.PrimaryRadius : config.SecondaryRadius);
                    
                }


                // We keep "NumberToStore" incidents in the database.
                // now prioritize based on the 3 keys (decreasing priority):
                // 1) radius band index (within primary or within secondary)
                // 2) criterion index within current radius band index (eg, within primary, we want to prioritize sev4 followed by type4, etc...)
                // 3) ranking within the filtered criterion within radius - eg Type1 - rank by distance to the location
                
                // Use a linq query to sort based on the 3 keys described above
                if(dictIncidentsToKeep.Count > 0)
                {
                    int incidentCountSeq = 0;
                    IEnumerable<KeyValuePair<string, TrafficIncidentRecord>> slctSortedQuery =
                        from entry in dictIncidentsToKeep
                        orderby entry.Value.RadiusIndex, entry.Value.CriterionIndex, entry.Value.Ranking descending
                        select entry;


                    // need to close early
                    foreach (KeyValuePair<string, TrafficIncidentRecord> kvp in slctSortedQuery)
                    {
                        // This stops once NumberToStore nodes have been appended; for example,
                        // NumberToStore 3 keeps indexes 0, 1 and 2.
                        if(incidentCountSeq > (config.NumberToStore - 1))
                        {
                            break;
                        }

                        string incidentId = kvp.Key;
                        XmlNode incNode = dictIncidentsToKeep[incidentId].Node;

                        LogIncidentNode(incNode, String.Format("Keeping Incident {0}, that satisfied Criterion {1} with Ranking {2}", 
                            incidentCountSeq, 
                            config.GetCriterion(dictIncidentsToKeep[incidentId].CriterionIndex),
                            dictIncidentsToKeep[incidentId].Ranking), false);

                        // Add the ID into the incident
                        XmlElement newChild = docDest.CreateElement("index");
                        newChild.InnerXml = incidentCountSeq.ToString();
                        // FirstChild is taken as the incident element; the index goes inside it,
                        // next to incident_id and the other fields.
                        incNode.FirstChild.AppendChild(newChild);

                        // Only the sorted, capped set reaches the output root, in rank order.
                        root.AppendChild(incNode);
                        incidentCountSeq++;
                    }                
                }                
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("TrafficIncidentProcessor - error in GetPrioritizedIncidents - message = {0}, stack trace = {1}", e.Message, e.StackTrace));
            }
                        
            Log.Info("TrafficIncidentProcessor - End");

            return docDest;
        }

        /// <summary>
        /// Get the content of a child element within the "/incident/" element
        /// </summary>
        /// <param name="node">the XmlNode we want to get the value from</param>
        /// <param name="elemName">the name of the element we want a value from</param>
        /// <returns>the value of the selected element elemName</returns>
        private static string GetIncidentNodeValue(XmlNode node, string elemName)
        {
            string retVal = "";
            if (node == null)
                return retVal;

            string xpath = string.Format("incident/{0}", elemName);
            // This check is always true because the format string is never empty.
            if (!string.IsNullOrEmpty(xpath))
            {
                XmlNode n = node.SelectSingleNode(xpath);
                // InnerXml is used, so escaped characters come back as entities, for example
                // &amp;.
                if (n != null) retVal = n.InnerXml;
            }
            return retVal;
        }

        // Overload of the method
        private static string GetIncidentNodeValue(XPathNavigator nodeXPath, string elemName)
        {
            XmlNode node = (XmlNode)nodeXPath.UnderlyingObject;
            return GetIncidentNodeValue(node, elemName);
        }

        private static void LogIncidentNode(XmlNode node, string prefix, bool bDebug = true)
        {
            string str = String.Format("TrafficIncidentProcessor - {0} - Incident Record: IncidentId={1}, Type={2}, Severity={3}, Event Code={4}, Lat/Long={5},{6}, Short Desc={7}, From Free Flow Mins={8}, Start Time={9}",
                    prefix,
                    GetIncidentNodeValue(node, "incident_id"),
                    GetIncidentNodeValue(node, "type"),
                    GetIncidentNodeValue(node, "svrty"),
                    GetIncidentNodeValue(node, "event_cd"),
                    GetIncidentNodeValue(node, "lat"),
                    GetIncidentNodeValue(node, "lon"),
                    GetIncidentNodeValue(node, "short_desc"),
                    GetIncidentNodeValue(node, "from_free_flow_mins"),
                    (GetIncidentNodeValue(node, "startTime") == "") ? GetIncidentNodeValue(node, "start_time_gmt") : GetIncidentNodeValue(node, "startTime")
                );

            if(bDebug)
            {
                Log.Debug(str);
            }
            else
            {
                Log.Info(str);
            }
        }

        private static void LogIncidentNode(XPathNavigator nodeXPath, string prefix, bool bDebug = true)
        {
            XmlNode node = (XmlNode)nodeXPath.UnderlyingObject;
            LogIncidentNode(node, prefix, bDebug);
        }

        /// <summary>
        /// Process a node to see if it satisfies a particular filter criteria
        /// </summary>
        /// <param name="criterion">the string for the particular criterion we want to filter</param>
        /// <param name="locLat">the base incident latitude value we want to calculate distance from</param>
        /// <param name="locLon">the base incident longitude value we want to calculate distance from</param>
        /// <param name="node">the node to be processed</param>
        /// <param name="config">the configuration which contains various values and configurations from PIF</param>
        /// <param name="ranking">a ranking for filtering incidents based on a certain criterion, may not work for all criteria</param>
        /// <returns>true if the given node satisfies the given criterion, false otherwise</returns>
        private static bool DoesNodeSatisfyCriterion(
            string criterion, double locLat, double locLon, 
            XPathNavigator node, TrafficIncidentConfig config, 
            out double ranking)
        {
            // Default value which may be overwritten
            bool retVal = false;
            ranking = 0.0;
                        
            try
            {
                // An empty or non-numeric svrty or type makes Convert throw. This aborts
                // the whole run, not just this node. Empty string throws FormatException too,
                // because the helper returns "" for a missing element.
                int severity = Convert.ToInt32(GetIncidentNodeValue(node, "svrty"));
                int type = Convert.ToInt32(GetIncidentNodeValue(node, "type"));
                string eventCode = GetIncidentNodeValue(node, "event_cd");

                // start_time_gmt is given in seconds since the epoch
                string srcStartTime = GetIncidentNodeValue(node, "start_time_gmt");
                DateTime dtStartTime;

                if (!String.IsNullOrEmpty(srcStartTime))
                {
                    try
                    {
                        DateTime utcEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        // Epoch seconds are converted to local time so they can be compared with
                        // DateTime.Now in the time windows. For example, 0 becomes 1970-01-01
                        // 00:00 UTC.
                        dtStartTime = utcEpoch.AddSeconds(Convert.ToDouble(srcStartTime)).ToLocalTime();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error getting 'start_time_gmt' in TrafficIncidentProcessor - Exception: {0}", e.ToString());
                        throw e;
                    }
                }
                else
                {
                    srcStartTime = GetIncidentNodeValue(node, "startTime");
                    if (!String.IsNullOrEmpty(srcStartTime))
                    {                        
                        try
                        {
                            IFormatProvider culture = CultureInfo.InvariantCulture;                            
                            // The format is a fixed 14 digits, for example 20240101123000. Any
                            // other shape throws and aborts the run.
                            dtStartTime = DateTime.ParseExact(srcStartTime, "yyyyMMddHHmmss", culture);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error getting 'startTime' in TrafficIncidentProcessor - Exception: {0}", e.ToString());
                            throw e;
                        }
                    }
                    else
                    {
                        Log.Error("Error getting start time in TrafficIncidentProcessor - both 'start_time_gmt' and 'startTime' are missing or empty. Cannot process traffic incident!");
                        // A node with no start time fails every criterion, including ones that
                        // never use the time, such as Sev4.
                        return false;
                    }
                }

                switch (criterion)
                {
                    case TrafficIncidentConfig.SEV4:
                        // for sev4 criterion, we ignore the event code (no filtering on that)
                        if (severity == 4)
                            retVal = true;

                        break;
                    case TrafficIncidentConfig.TYPE4:
                        // Check against incidents that have type 4 with sev no worse than 3
                        if (type == 4 && severity == 3)
                            retVal = true;
                        break;

                    case TrafficIncidentConfig.TYPE1:
                        // Check against incidents with type 1 that have event codes in the Type1EventCodesToInclude list 
                        // and sev no worse than 2, having started no more than StartTimeThreshold1 ago
                        if (type == 1 && severity != 4 && config.Type1EventCodesToInclude.Length > 0)
                        {
                            string[] eventCodes = config.Type1EventCodesToInclude;
                            // The match is a substring test on the code text, so a configured
                            // "11" matches 110 and 211. Codes with a dot are matched as text too.
                            bool hasTheEventCode = eventCodes.Any(e => eventCode.ToString().Contains(e));

                            if (hasTheEventCode &&
                                DateTime.Now <= dtStartTime.AddMinutes(config.StartTimeThresholdMinutes1))
                            {
                                retVal = true;
                            }
                        }
                        break;

                    case TrafficIncidentConfig.TYPE2:
                        // Check against incidents with type 2 that have sev no better than 2, if the event codes are in the 
                        // Type2EventCodesToInclude list
                        if (type == 2 && severity != 4 && config.Type2EventCodesToInclude.Length > 0)
                        {
                            string[] eventCodes = config.Type2EventCodesToInclude;
                            bool hasTheEventCode = eventCodes.Any(e => eventCode.ToString().Contains(e));

                            if (hasTheEventCode)
                                retVal = true;
                        }
                        break;

                    case TrafficIncidentConfig.TYPE3:
                        // Check against incidents with type 3 that have sev no better than 2
                        // Check event code against configured exclusions.
                        if (type == 3 && severity != 4)
                        {
                            // Exclude event codes in the list?
                            if (config.Type3EventCodesToExclude.Length > 0)
                            {
                                string[] eventCodes = config.Type3EventCodesToExclude;
                                bool hasTheEventCode = eventCodes.Any(e => eventCode.ToString().Contains(e));

                                if (!hasTheEventCode)
                                    retVal = true;
                            }
                            else
                            {
                                retVal = true;
                            }
                        }
                        break;

                    case TrafficIncidentConfig.TYPE1OLDER:
                        // Check against incidents with type 1 that have event codes in the Type1EventCodesToInclude list 
                        // and sev no worse than 2
                        // having a start time between StartTimeThreshold1 and StartTimeThreshold2                        
                        if (type == 1 && severity != 4 && config.Type1EventCodesToInclude.Length > 0)
                        {
                            string[] eventCodes = config.Type1EventCodesToInclude;
                            bool hasTheEventCode = eventCodes.Any(e => eventCode.ToString().Contains(e));

                            if (hasTheEventCode &&
                                DateTime.Now <= dtStartTime.AddMinutes(config.StartTimeThresholdMinutes2) &&
                                DateTime.Now > dtStartTime.AddMinutes(config.StartTimeThresholdMinutes1))
                            {
                                retVal = true;
                            }
                        }
                        break;

                    default:
                        break;
                }

                // If we've found a valid filtered node, then we tentatively put it away (in case we have less than what we want to return), 
                //      otherwise we continue looping through the other nodes. We also compute the ranking here
                if (retVal)
                {
                    switch (criterion)
                    {
                        case TrafficIncidentConfig.SEV4:
                        case TrafficIncidentConfig.TYPE4:
                        case TrafficIncidentConfig.TYPE1:
                        case TrafficIncidentConfig.TYPE1OLDER:
                            double distanceToIncident = GetIncidentDistance(node, locLat, locLon);

                            // Our ranking here will be an inverse distance,  so it will be closer to 1 the closer it is to our location
                            if (distanceToIncident >= 0.0)
                                ranking = 1.0 / (1.0 + distanceToIncident);

                            break;

                        case TrafficIncidentConfig.TYPE2:

                            // ranking here is logical, but their event codes are not set to be processed since Python already orders these event codes in 
                            // this order. Once python prioritizes types as well, then we can delete this
                            // "Type2EventCodesToInclude" : [ "303", "303.4", "110", "110.3", "650", "150", "604", "109", "111", "112", "164", "211", "146", "147", "148", "101", "110.4", "303.1", "303.2", "303.3", "303.5" ]
                            if (config.Type2EventCodesToInclude.Length > 0)
                            {
                                // The ranking is 1 over the 1-based list position, for example
                                // third in the list gives 0.333. Matching here is exact equality,
                                // unlike the substring filter, so a code that passed by substring
                                // can still rank 0.
                                int searchIndex = 0;

                                foreach (string s in config.Type2EventCodesToInclude)
                                {
                                    searchIndex++;
                                    if (eventCode.ToString().ToLower() == s.ToLower())
                                    {
                                        ranking = 1.0 / searchIndex;
                                        break;
                                    }
                                }
                            }
                            break;

                        case TrafficIncidentConfig.TYPE3:
                            // ranking is just the from_typical_mins value provided by the data for Type3, so just keep this as is
                            string srcMinDelay = GetIncidentNodeValue(node, "from_typical_mins");
                            // A missing from_typical_mins makes Convert throw and aborts the run.
                            // A bigger delay ranks higher.
                            double currDelay = Convert.ToDouble(srcMinDelay);
                            ranking = currDelay;
        				break;
                    }
                }
            }
            catch(Exception e)
            {
                throw new Exception(String.Format("TrafficIncidentProcessor - error in DoesNodeSatisfyCriterion - message = {0}, stack trace = {1}", e.Message, e.StackTrace));
            }

            return retVal;
        }

        public static double GetIncidentDistance(XPathNodeIterator node, double locLat, double locLon)
        {
            // This throws NullReferenceException if lat or lon is missing. Unlike the navigator
            // overload, it does not go through the empty-string helper.
            double inLat = Convert.ToDouble(node.Current.SelectSingleNode("incident/lat").InnerXml);
            double inLon = Convert.ToDouble(node.Current.SelectSingleNode("incident/lon").InnerXml);

            // 'M' is passed so the result is in miles, the same unit as PrimaryRadius and
            // SecondaryRadius.
            return GeoUtility.distance(locLat, locLon, inLat, inLon, 'M');            
        }

        public static double GetIncidentDistance(XPathNavigator node, double locLat, double locLon)
        {
            double inLat = Convert.ToDouble(GetIncidentNodeValue(node, "lat"));
            double inLon = Convert.ToDouble(GetIncidentNodeValue(node, "lon"));

            return GeoUtility.distance(locLat, locLon, inLat, inLon, 'M');
        }
	}
}
