/*
 * Reads airport-delay thresholds and a prioritized list of US airports from AirportDelayConfig.xml
 * under the managed config root, once, when the object is constructed. The constructor calls
 * LoadAirportDelayConfig. That method reads three integer thresholds through GetConfigOptionInt,
 * which gets its text from GetConfigNodeValue, and then fills the airport dictionary from the same
 * document. The public setters can replace any value afterwards.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Security;

using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;

using Microsoft.Win32;
#endregion

namespace SELREFEN.I2.AirportDelay {
   public class AirportDelayConfig {
      private int canceledFlightsPercentageThreshold;
      private int numberOfCanceledFlightsThreshold;
      private int numberOfTopAirports;
      /// <summary>
      /// Keyed by airport id, the fourth comma field of each USAirport entry, and rebuilt as a new
      /// dictionary on every load.
      /// </summary>
      private Dictionary<string, AirportPriority> airports;

      /// <summary>
      /// create a new instance of AirportDelayConfig
      /// </summary>
      public AirportDelayConfig() {
         try {
            LoadAirportDelayConfig();
         } catch(Exception e) {
            // Any load failure, including a malformed airport entry, surfaces here, with the inner
            // message and stack trace folded into the new exception's text.
            throw new Exception(String.Format("AirportDelayConfig() - error retrieving values from Config - message = {0}, stack trace = {1}", e.Message, e.StackTrace));
         }
      }

      public Dictionary<string, AirportPriority> Airports {
         get { return airports; }
         set { airports = value; }
      }

      public int CanceledFlightsPercentageThreshold {
         get { return canceledFlightsPercentageThreshold; }
         set { canceledFlightsPercentageThreshold = value; }
      }

      public int NumberOfCanceledFlightsThreshold {
         get { return numberOfCanceledFlightsThreshold; }
         set { numberOfCanceledFlightsThreshold = value; }
      }

      public int NumberOfTopAirports {
         get { return numberOfTopAirports; }
         set { numberOfTopAirports = value; }
      }

      private void LoadAirportDelayConfig() {
         XmlDocument doc = new XmlDocument();
         string configFile = Path.Combine(Config.ManagedConfigRoot, "AirportDelayConfig.xml");
         // When the file is absent the document stays empty, so every threshold takes its default
         // and the airport dictionary ends up empty.
         if(File.Exists(configFile)) {
            doc.Load(configFile);
         }

         canceledFlightsPercentageThreshold = GetConfigOptionInt(doc, "CanceledFlightsPercentageThreshold", 10);
         numberOfCanceledFlightsThreshold = GetConfigOptionInt(doc, "NumberOfCanceledFlightsThreshold", 100);
         numberOfTopAirports = GetConfigOptionInt(doc, "NumberOfTopAirports", 20);
         LoadAirportCodes(doc);
      }

      private void LoadAirportCodes(XmlDocument doc) {
         airports = new Dictionary<string, AirportPriority>();
         XmlNodeList nodeList;

         // Each USAirport text is comma separated: field 0 is the integer priority, field 2 the
         // name and field 3 the id, and field 1 is not read. An entry with fewer than four fields
         // throws.
         nodeList = doc.SelectNodes("/AirportDelayConfig/USAirports/USAirport");
         foreach(XmlNode node in nodeList) {
            try {
               if(String.IsNullOrEmpty(node.InnerText)) {
                  continue;
               }
               string[] airportPairs = node.InnerText.Split(',');
               int priority = Convert.ToInt32(airportPairs[0]);
               string name = airportPairs[2];
               string id = airportPairs[3];

               AirportPriority ap = new AirportPriority(priority, id, name);
               // Dictionary.Add throws on a repeated id, so one duplicate airport aborts the whole
               // load through the wrap below.
               airports.Add(id, ap);
            } catch(Exception e) {
               throw new Exception("LoadAirportCodes - Error processing USAirport: ", e);
            }
         }
      }

      private string GetConfigNodeValue(XmlDocument doc, string option) {
         string nodeValue = "";
         // The option name becomes a child element of the root in the XPath, and a missing element
         // yields an empty string.
         XmlElement node = (XmlElement)doc.SelectSingleNode(String.Format("/AirportDelayConfig/{0}", option));
         if(node != null) {
            nodeValue = node.InnerText;
         }
         return nodeValue;
      }

      private int GetConfigOptionInt(XmlDocument doc, string option, int defaultValue) {
         int value = 0;
         try {
            value = Convert.ToInt32(GetConfigNodeValue(doc, option));
         } catch(Exception e) {
            Log.Error("AirportDelayConfig - error in GetConfigOptionInt, returning zero - " +
                      "Error getting value for {0}, Error Message = {1}",
               option,
               e.Message);
         }

         // Zero, negative, missing or unparsable values all take the default. For example, "0" or
         // an absent element (Convert.ToInt32 of "" throws, which is logged) both give 10 for the
         // percentage threshold.
         value = value > 0 ? value : defaultValue;
         return value;
      }
   }

}
