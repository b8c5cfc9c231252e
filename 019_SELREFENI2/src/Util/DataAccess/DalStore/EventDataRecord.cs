using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Security;

using SELREFEN.Util.Logging;


namespace SELREFEN.I2.Util.DataAccess.DalStore
{
   internal class EventDataRecord
   {
      /// <summary>
      /// This is the upper bound on rotations tried in HandleImageEvent before falling back to
      /// DefaultFile.
      /// </summary>
      private const int MAX_TRIES = 20;

      //Path where the event descriptions reside
      public static string EventDescriptorsPath;

      // holds current rotation id for each key - the position of the most recently rotated event
      private static readonly Dictionary<string, int> rotationIdMap = new Dictionary<string, int>();

      // holds type of Seed for each key
      private static readonly Dictionary<string, string> seedTypeMap = new Dictionary<string, string>();

      // holds Seed DataType for each key
      private static readonly Dictionary<string, string> seedFromDataTypeMap = new Dictionary<string, string>();

      // holds Seed DataKey for each key
      private static readonly Dictionary<string, string> seedFromKeyMap = new Dictionary<string, string>();

      // holds Seed "from" field for each key
      private static readonly Dictionary<string, string> seedFromFieldMap = new Dictionary<string, string>();

      // holds Seed offset for each key
      private static readonly Dictionary<string, int> seedFromOffsetMap = new Dictionary<string, int>();
      private static string EVENT_TYPE_LOCAL_IMAGE = "LocalImage";
      private static string SEED_TYPE_ON_DEMAND = "ondemand";
      private static string SEED_TYPE_ALWAYS = "always";
      private static string EVENT_PARAMS_LOGO = "logo";
      private static string EVENT_PARAMS_SYSTEM_ID = "SystemId";
      private static string EVENT_PARAMS_HEADEND_ID = "HeadendId";
      private static string EVENT_PARAMS_MSO_CODE = "MsoCode";
      private static string EVENT_PARAMS_STATE_CODE = "StateCode";
      private static string EVENT_PARAMS_DMA_CODE = "DmaCode";
      private static string EVENT_PARAMS_AREA_SERVED = "AreaServed";
      private static string EVENT_PARAMS_EVENT_TYPE = "eventType";
      private static string EVENT_PARAMS_EVENT_FILE_PATH = "eventFilePath";
      private static string EVENT_PARAMS_EVENT_DEFAULT_FILE = "eventDefaultFile";
      private static string EVENT_PARAMS_EVENT_FILE_PREFIX = "eventFilePrefix";
      private static string EVENT_PARAMS_EVENT_START_RANDOM = "eventStartRandom";

      static EventDataRecord()
      {
         EventDescriptorsPath = Path.Combine(Config.ManagedRoot, "Events");
      }

      /// <summary>
      /// This returns an XML string containing &lt;event&gt;&lt;text&gt;, with optional
      /// &lt;defaultFile&gt; and &lt;filePrefix&gt; elements. It returns null when the file is
      /// missing or invalid, or when nothing applies and there is no default. The expiration
      /// parameter is not used.
      /// </summary>
      public static string GetEventRecord(string key, DateTime expiration, Dictionary<string, string> dicPlaylistValues)
      {
         XDocument doc = GetEventDocument(key);
         if (doc != null)
         {
            Dictionary<string, string> eventParams = GetEventParams(key, doc, dicPlaylistValues);

            // Create the StartRandom Seed now for the first display of a rotation if specified
            // denoted by the "always" attribute value.
            // subsequently, seed again with each new carousel
            if (seedTypeMap[key].ToLower() == SEED_TYPE_ALWAYS.ToLower())
            {
               // SeedEventRotation reloads and re-parses the same file and calls GetEventParams
               // again. It can also walk up to MaxIters records through GetEventRecord.
               SeedEventRotation(key);
            }

            string eventRecord = GetEventRecord(key, doc, eventParams);
            return eventRecord;
         }
         return null;
      }

      private static XDocument GetEventDocument(string key)
      {
         //Get the file
         string eventFile = string.Format("{0}\\{1}.xml", EventDescriptorsPath, key);
         if (!File.Exists(eventFile))
         {
            return null;
         }

         try
         {
            string xml = File.ReadAllText(eventFile);
            XDocument doc = XDocument.Parse(xml);

            XmlSchemaSet xss = new XmlSchemaSet();
            var fullPath = Path.Combine(Config.XmlSchemaRoot, "LocalEvents.xsd");
            // Every load re-reads LocalEvents.xsd, and a missing schema file is caught below as a
            // load error.
            xss.Add("", XmlReader.Create(fullPath));

            bool error = false;
            doc.Validate(xss,
               (o, e) =>
               {
                  Log.Error("EventDataRecord: Validation error, loading {0} : {1}", eventFile, e.Exception);
                  error = true;
               });
            // Any schema error rejects the whole file, and GetEventRecord then returns null for
            // this key.
            return error ? null : doc;
         }
         catch (Exception e)
         {
            Log.Error("EventDataRecord: Error loading event record {0} : {1}",
               eventFile, e.ToString());
            return null;
         }
      }

      private static Dictionary<string, string> GetEventParams(string key, XDocument doc, Dictionary<string, string> dicPlaylistValues)
      {
         Dictionary<string, string> eventParams = new Dictionary<string, string>();

         // "logo" param can come via playlist csv URL or from the config file.
         eventParams[EVENT_PARAMS_LOGO] = "";
         if (dicPlaylistValues != null && dicPlaylistValues.ContainsKey(EVENT_PARAMS_LOGO))
         {
            eventParams[EVENT_PARAMS_LOGO] = dicPlaylistValues[EVENT_PARAMS_LOGO];
         }

         // load machine.product.config file in case CSV's are loaded before config files and configuration is lost.
         Config.LoadMachineProductConfigFile(null);

         // All other params come from the config file
         eventParams[EVENT_PARAMS_SYSTEM_ID] = Config.GetMachineProductConfigValueByKey(EVENT_PARAMS_SYSTEM_ID);
         eventParams[EVENT_PARAMS_MSO_CODE] = Config.GetMachineProductConfigValueByKey(EVENT_PARAMS_MSO_CODE);
         eventParams[EVENT_PARAMS_STATE_CODE] = Config.GetMachineProductConfigValueByKey(EVENT_PARAMS_STATE_CODE);
         eventParams[EVENT_PARAMS_DMA_CODE] = Config.GetMachineProductConfigValueByKey(EVENT_PARAMS_DMA_CODE);
         eventParams[EVENT_PARAMS_AREA_SERVED] = Config.GetMachineProductConfigValueByKey(EVENT_PARAMS_AREA_SERVED);

         Log.Debug("EventDataRecord:GetEventParams new MachineConfigManager");
         var camMgr = new MachineConfigManager(true);
   
         eventParams[EVENT_PARAMS_HEADEND_ID] = camMgr.GetHeadendId();
         XElement dataTypeElement = doc.Element("Events");
         XAttribute eventTypeAttribute = dataTypeElement.Attribute("Type");
         eventParams[EVENT_PARAMS_EVENT_TYPE] = eventTypeAttribute != null ? eventTypeAttribute.Value.ToString() : "";

         XAttribute eventFilePathAttribute = dataTypeElement.Attribute("FilePath");
         eventParams[EVENT_PARAMS_EVENT_FILE_PATH] = eventFilePathAttribute != null ? FileUtility.GetFullFilePath(eventFilePathAttribute.Value.ToString()) : "";

         XAttribute eventDefaultFileAttribute = dataTypeElement.Attribute("DefaultFile");
         eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE] = eventDefaultFileAttribute != null ? FileUtility.GetFullFilePath(eventDefaultFileAttribute.Value).ToString() : "";

         XAttribute eventFilePrefixAttribute = dataTypeElement.Attribute("FilePrefix");
         eventParams[EVENT_PARAMS_EVENT_FILE_PREFIX] = eventFilePrefixAttribute != null ? FileUtility.GetFullFilePath(eventFilePrefixAttribute.Value).ToString() : "";

         // start random attribute
         XAttribute eventStartRandomAttribute = dataTypeElement.Attribute("StartRandom");
         // Only a case-insensitive "true" enables StartRandom, and any other value stores "false".
         eventParams[EVENT_PARAMS_EVENT_START_RANDOM] = eventStartRandomAttribute != null && eventStartRandomAttribute.Value.ToString().ToLower() == "true" ? "true" : "false";

         // seed rotation file attributes
         XAttribute seedTypeAttribute = dataTypeElement.Attribute("SeedType");
         string seedType = seedTypeAttribute != null ? seedTypeAttribute.Value : "";
         seedTypeMap[key] = seedType;

         XAttribute seedFromDataTypeAttribute = dataTypeElement.Attribute("SeedFromDataType");
         string seedFromDataType = seedFromDataTypeAttribute != null ? seedFromDataTypeAttribute.Value : "";
         seedFromDataTypeMap[key] = seedFromDataType;

         XAttribute seedFromKeyAttribute = dataTypeElement.Attribute("SeedFromKey");
         string seedFromKey = seedFromKeyAttribute != null ? seedFromKeyAttribute.Value : "";
         seedFromKeyMap[key] = seedFromKey;

         XAttribute seedFromFieldAttribute = dataTypeElement.Attribute("SeedFromField");
         string seedFromField = seedFromFieldAttribute != null ? seedFromFieldAttribute.Value : "";
         seedFromFieldMap[key] = seedFromField;

         int iSeedFromOffset = 0;
         XAttribute seedFromOffsetAttribute = dataTypeElement.Attribute("SeedFromOffset");
         // A missing or non-numeric offset becomes 0.
         if(seedFromOffsetAttribute != null && !Int32.TryParse(seedFromOffsetAttribute.Value, out iSeedFromOffset))
         {
            iSeedFromOffset = 0;
         }
         seedFromOffsetMap[key] = iSeedFromOffset;


         return eventParams;
      }

      /// <summary>
      /// Filtering runs in order: date and time, then logo and location, then a preference for
      /// location-targeted events, then rotation.
      /// </summary>
      private static string GetEventRecord(string key, XDocument doc, Dictionary<string, string> eventParams)
      {
         //Select all of the events
         IEnumerable<EventInfo> events =
                from elem in doc.Element("Events").Elements("Event")
                select
                    new EventInfo
                    {
                       // This query is lazy. Every enumeration, including Any, Count and Skip in
                       // the rotation, re-parses the elements and re-evaluates IsActiveEvent
                       // against a fresh DateTime.Now.
                       StartDate = MakeFullDateTime(elem, "StartDate", "StartTime", "00:00:00"),
                       EndDate = MakeFullDateTime(elem, "EndDate", "EndTime", "23:59:59"),
                       Text = elem.Element("Text").Value,
                       TextKey = elem.Element("Text").Attribute("key") != null ? elem.Element("Text").Attribute("key").Value : "",
                       Logo = elem.Attribute("Logo") != null ? elem.Attribute("Logo").Value : "",
                       SystemId = elem.Attribute("SystemId") != null ? elem.Attribute("SystemId").Value : "",
                       HeadendId = elem.Attribute("HeadendId") != null ? elem.Attribute("HeadendId").Value : "",
                       MsoCode = elem.Attribute("MsoCode") != null ? elem.Attribute("MsoCode").Value : "",
                       StateCode = elem.Attribute("StateCode") != null ? elem.Attribute("StateCode").Value : "",
                       DmaCode = elem.Attribute("DmaCode") != null ? elem.Attribute("DmaCode").Value : "",
                       AreaServed = elem.Attribute("AreaServed") != null ? elem.Attribute("AreaServed").Value : ""
                    };

         //Select the current ones
         IEnumerable<EventInfo> activeEvents =
            from e in events
            where
                IsActiveEvent(DateTime.Now, eventParams, e)
            select e;

         // The Attribute SystemId|HeadendId|MsoCode|StateCode|DmaCode|AreaServed filter
         IEnumerable<EventInfo> attrEvents = AttributeFilter(activeEvents);

         EventInfo ev = null;
         // pick the event
         // when there is no active event
         if (attrEvents.Any() == false)
         {
            if (eventParams[EVENT_PARAMS_EVENT_TYPE] == EVENT_TYPE_LOCAL_IMAGE)
            {
               if (string.IsNullOrEmpty(eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE]) == false)
               {
                  ev = new EventInfo
                  {
                     Text = eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE] // default file will be handled below for a files
                  };
                  Log.Warning("Failed to find a valid event file because no valid Events were found for type LocalImage for this datetime/logo/SystemId/HeadendId"
                     + ", defaulting to 'DefaultFile', {0}", ev.Text);
               }
               else
               {
                  Log.Error("Failed to find a valid event file because no valid Events were found for type LocalImage for this datetime/logo/SystemId/HeadendId"
                     + ", no 'DefaultFile' specified - NO BACKGROUND FOUND!");
                  return null;
               }
            }
            else
            {
               return null;
            }
         }
         else // one or more events, rotate or randomly select one, make sure event is valid
         {
            // pick a rotational event
            ev = SelectFromRotation(key, attrEvents, eventParams);
            // Only LocalImage needs a file on disk. Other types accept the rotated event without a
            // check.
            if (eventParams[EVENT_PARAMS_EVENT_TYPE] == EVENT_TYPE_LOCAL_IMAGE)
            {
               //if event is not valid is local image, rotate to get one that is
               EventInfo evSelected;
               bool validSelection = HandleImageEvent(key, attrEvents, eventParams, ev, out evSelected);
               if (validSelection)
               {
                  ev = evSelected;
               }
               else if (string.IsNullOrEmpty(eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE]) == false)
               {
                  // Could not find a valid event after MAX_TRIES, use default
                  ev = new EventInfo
                  {
                     Text = eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE] // default file will be handled below for a files
                  };
                  Log.Warning("Failed to find a valid event file because image file could not be found, defaulting to 'DefaultFile', {0}", ev.Text);
               }
               else
               {
                  Log.Error("Failed to find a valid event file because image file could not be found for type LocalImage for this datetime/logo/SystemId/HeadendId"
                     + ", no 'DefaultFile' specified - NO BACKGROUND FOUND!");
                  return null;
               }
            }
         }
            
         // Create an XMLDocument to return with 1 text element that contains a valid event string
         XmlDocument newDoc = new XmlDocument();
         XmlElement newElem = newDoc.CreateElement("event");
         XmlElement newTextDescriptionNode = newDoc.CreateElement("text");
         XmlText newTextValueNode = newDoc.CreateTextNode(ev == null ? "" : ev.Text);
         newTextDescriptionNode.AppendChild(newTextValueNode);
         // ev is non-null on every path that reaches this point. The null check on the line above
         // never yields the empty text.
         if (string.IsNullOrEmpty(ev.TextKey) == false)
         {
            newTextDescriptionNode.SetAttribute("key", ev.TextKey);
         }
         newElem.AppendChild(newTextDescriptionNode);

         // Add a default file node for backup/fallback in case the file cant be loaded in VB
         if (eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE] != null && eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE].Length > 0)
         {
            XmlElement newDefaultFileNode = newDoc.CreateElement("defaultFile");
            XmlText newDefaultFileValueNode = newDoc.CreateTextNode(eventParams[EVENT_PARAMS_EVENT_DEFAULT_FILE]);
            newDefaultFileNode.AppendChild(newDefaultFileValueNode);
            newElem.AppendChild(newDefaultFileNode);
         }

         // Add a file prefix node for picture event types
         if (eventParams[EVENT_PARAMS_EVENT_FILE_PREFIX] != null && eventParams[EVENT_PARAMS_EVENT_FILE_PREFIX].Length > 0)
         {
            XmlElement newFilePrefixNode = newDoc.CreateElement("filePrefix");
            XmlText newFilePrefixValueNode = newDoc.CreateTextNode(eventParams[EVENT_PARAMS_EVENT_FILE_PREFIX]);
            newFilePrefixNode.AppendChild(newFilePrefixValueNode);
            newElem.AppendChild(newFilePrefixNode);
         }

         newDoc.AppendChild(newElem);
         return newDoc.OuterXml;
      }
           
      /// <summary>
      /// The out value is a blank EventInfo whenever this returns false.
      /// </summary>
      private static bool HandleImageEvent(string key, IEnumerable<EventInfo> events, Dictionary<string, string> eventParams, EventInfo ev, out EventInfo evSelected)
      {
         evSelected = new EventInfo();
         bool validSelection = false;
         uint tries = 0;
         // Each failed check advances the shared rotation by one. Up to MAX_TRIES positions can be
         // consumed in a single call, even when fewer events exist, so the same events may be
         // retried.
         for (; tries < MAX_TRIES; tries++)
         {
            if (IsValidEvent(ev, eventParams[EVENT_PARAMS_EVENT_TYPE], eventParams[EVENT_PARAMS_EVENT_FILE_PATH]) == true)
            {
               Log.Info("Found a valid event file = {0}", ev.Text);
               validSelection = true;
               break;
            }
            else
            {
               LogInvalidEvent(ev, eventParams[EVENT_PARAMS_EVENT_FILE_PATH]);
               ev = SelectFromRotation(key, events, eventParams);
            }
         }
         if (validSelection == true)
         {
            evSelected = ev;
         }
         else
         {
            Log.Warning("Failed to find a valid event file after {0} tries for key '{1}'", tries.ToString(), key);
         }
         return validSelection;
      }

      private static void LogInactiveEvent(DateTime now, Dictionary<string, string> eventParams, EventInfo e)
      {
      }

      private static void LogInvalidEvent(EventInfo e, string eventFilePath)
      {
         if(string.IsNullOrEmpty(eventFilePath) == false)
         {
            Log.Warning("Event {0} with file path {1} is invalid - file not found, skipping",
                  e.Text, FileUtility.GetFullFilePath(eventFilePath));
         }
         else
         {
            Log.Warning("Event {0} is invalid, skipping", e.Text);
         }
      }

      private static bool IsActiveEvent(DateTime now, Dictionary<string, string> eventParams, EventInfo e)
      {
         string configLogo = eventParams[EVENT_PARAMS_LOGO];
         string configSystemId = eventParams[EVENT_PARAMS_SYSTEM_ID];
         string configHeadendId = eventParams[EVENT_PARAMS_HEADEND_ID];
         string configMsoCode = eventParams[EVENT_PARAMS_MSO_CODE];
         string configStateCode = eventParams[EVENT_PARAMS_STATE_CODE];
         string configDmaCode = eventParams[EVENT_PARAMS_DMA_CODE];
         string configAreaServed = eventParams[EVENT_PARAMS_AREA_SERVED];

         // The full date and time bounds are checked first, and the daily window in
         // IsTimeSatisfied is checked after them. An event must pass both.
         if (now < e.StartDate)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }
         if (now > e.EndDate)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If the current time is not in the valid range, skip it
         if (IsTimeSatisfied(now, e) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If logo is not satisfied, skip it
         if (IsLogoSatisfied(configLogo, e) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If SystemId is not satisfied, skip it
         if (IsAttributeSatisfied(configSystemId, e.SystemId) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If HeadendId is not satisfied, skip it
         if (IsAttributeSatisfied(configHeadendId, e.HeadendId) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If MsoCode is not satisfied, skip it
         if (IsAttributeSatisfied(configMsoCode, e.MsoCode) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If StateCode is not satisfied, skip it
         if (IsAttributeSatisfied(configStateCode, e.StateCode) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If DmaCode is not satisfied, skip it
         if (IsAttributeSatisfied(configDmaCode, e.DmaCode) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         //If AreaServed is not satisfied, skip it
         if (IsAttributeSatisfied(configAreaServed, e.AreaServed) == false)
         {
            LogInactiveEvent(now, eventParams, e);
            return false;
         }

         return true;
      }

      private static bool IsTimeSatisfied(DateTime now, EventInfo e)
      {
         TimeSpan startDateTime = e.StartDate.TimeOfDay;
         TimeSpan endDateTime = e.EndDate.TimeOfDay;
         TimeSpan now24HrTime = now.TimeOfDay;

         // The times are compared on time of day only. Example: a start of 22:00 and an end of
         // 06:00 fall into the else branch, so both 23:00 and 05:00 pass. Equal start and end
         // times also take the else branch, which matches every time of day.
         if (startDateTime < endDateTime)
         {
            // straight through day case
            return now24HrTime >= startDateTime && now24HrTime <= endDateTime; // satisfied when now is in-between, includes endpoints
         }
         else
         {
            // start evening through end of next day (across midnight case
            return now24HrTime >= startDateTime || now24HrTime <= endDateTime; // satisfied when now is in-between, includes endpoints
         } 
      }

      /// <summary>
      /// An empty logo on either side matches. Otherwise the comparison is case-insensitive and
      /// exact.
      /// </summary>
      private static bool IsLogoSatisfied(string logo, EventInfo e)
      {
         //if logo is empty, logo is satisfied
         if (string.IsNullOrEmpty(logo))
         {
            return true;
         }
         //if event logo is not specified, it is satisfied
         if (string.IsNullOrEmpty(e.Logo))
         {
            return true;
         }
         //If logo is equal to event logo, it is satisfied
         if (logo.ToLower() == e.Logo.ToLower())
         {
            return true;
         }

         return false;
      }

      /// <summary>
      /// An empty event attribute matches any configuration. Otherwise both sides are comma lists,
      /// matched case-insensitively on any shared entry without trimming. Example: "A,B" against
      /// "b" matches, but "A, B" against "B" does not, because of the space. An empty config never
      /// matches a non-empty event attribute.
      /// </summary>
      private static bool IsAttributeSatisfied(string configItem, string eventAttribute)
      {
         // if event attribute is empty, attribute is satisfied
         if (string.IsNullOrEmpty(eventAttribute))
         {
            return true;
         }

         // if attribute is not empty, evaluate it.
         if (!string.IsNullOrEmpty(configItem))
         {
            var configs = configItem.Split(',').ToList();
            var attrEvents = eventAttribute.Split(',').ToList();
            foreach (var config in configs)
            {
               foreach (var attrEvent in attrEvents)
               {
                  if (attrEvent.ToLower() == config.ToLower())
                     return true;
               }
            }
         }

         return false;
      }

      private static bool IsValidEvent(EventInfo e, string eventType, string eventFilePath)
      {
         bool eventFileExists = true; // the event be valid unless it has a file referenced but not found
         if (eventType == EVENT_TYPE_LOCAL_IMAGE)
         {
            eventFileExists = DoesEventFileExist(e.Text, eventFilePath);
         }

         return eventFileExists;
      }

      /// <summary>
      /// If any active event carries a location attribute, events without one are dropped. The
      /// unrestricted events act only as a fallback when no targeted event is active.
      /// </summary>
      private static IEnumerable<EventInfo> AttributeFilter(IEnumerable<EventInfo> activeEvents)
      {
         // Look for events containing attributes; if any exist, keep only those
         bool anyAttrNot0Len = activeEvents.Any(elem => elem.SystemId.Length > 0 || elem.HeadendId.Length > 0 || elem.MsoCode.Length > 0 || elem.StateCode.Length > 0 || elem.DmaCode.Length > 0 || elem.AreaServed.Length > 0);
         if (anyAttrNot0Len)
         {
            activeEvents = activeEvents.Where(elem => elem.SystemId.Length > 0 || elem.HeadendId.Length > 0 || elem.MsoCode.Length > 0 || elem.StateCode.Length > 0 || elem.DmaCode.Length > 0 || elem.AreaServed.Length > 0);
         }
         return activeEvents;
      }

      private static EventInfo SelectFromRotation(string key, IEnumerable<EventInfo> events, Dictionary<string, string> eventParams)
      {
         string seedType = seedTypeMap[key];
         string startRandom = eventParams[EVENT_PARAMS_EVENT_START_RANDOM];
         int id = 0;

         // if key is not in the rotation map yet,
         if (!rotationIdMap.Keys.Contains(key))
         {
            // start at id 0, or at a random id if StartRandom is set
            if (string.IsNullOrEmpty(startRandom) == false && startRandom.ToLower() == "true")
            {
               Random rnd = new Random();
               // Random.Next's upper bound is exclusive, so the start is in [0, count). The value
               // is only used before the key's first stored id.
               id = rnd.Next(0, events.Count());
            }
         }
         else
         {
            rotationIdMap.TryGetValue(key, out id);
         }

         //Pick the event pointed to by id
         EventInfo ev = events.Skip(id % events.Count()).First();
         Log.Debug("EventDataRecord: SelectFromRotation, key={0}, ev={1}, id={2}", key, ev.Text, id.ToString());

         // increment id
         rotationIdMap[key] = ++id;

         // On each page refresh, store the random number to the DataStore as Seed-{key}=rnd.
         // Logic is in the Lua script which reads it from the DataStore to stay in sync with the I2WP rotation after each X refreshes.
         // Lua's reasoning: VB is in charge of rotating I2WP to the next event - but I2WP is in charge of rotating to the next event in headless mode (no GFX) or when
         // the rotation is first loaded. Sync I2WP rotation to VBs was never innate, it had to be hacked in. VB and I2WP countdowns are out of sync anyway as they run on their
         // own independent loops. I2WP is always "on top of" VB. Each page refresh normally picks either the next event or a random one, either way, it always results in
         // a new image being displayed. If the the UI element is full screen (ie: splash bg, main bg, movies, there is no visual difference, because the bg is replaced by the
         // fg anyway. The Lua code addresses that scenario. The I2WP controal rotates according to: rotationIdMap[key] % size of rotation. Therefore, whenever the VB countdown
         // matches the I2WP countdown (ie: every X repetitions) the visual effect has been achieved. Lua does this by sending CMD:LAST_SEED to all displays where the rotationIdMap = Seed - 1
         if (seedType.ToLower() == SEED_TYPE_ALWAYS.ToLower())
         {
            // UtcNow is formatted to the second, for example 20240101093015 for 09:30:15 UTC.
            DateTime dtNow = DateTime.UtcNow; // utc to be consistent with timestamp in xml file
            string procTm = dtNow.ToString("yyyyMMddHHmmss"); // time to the second
            DataAccessLayer dal = new DataAccessLayer();
            XmlDocument doc = new XmlDocument();
            // because the text value could be empty, allow for lookup via key which is always populated
            string keyValue = string.IsNullOrEmpty(ev.TextKey) ? ev.Text : ev.TextKey;
            // The values are placed into markup by string.Format. The event value is escaped first,
            // so a Text or TextKey containing '<' or '&' is stored as text.
            doc.InnerXml = string.Format("<Data type='{0}'><{0}><Key>{1}</Key><Value>{2}</Value><procTm>{3}</procTm></{0}></Data>", seedFromDataTypeMap[key], key, SecurityElement.Escape(keyValue), procTm);
            dal.StoreData(doc);
            Log.Debug("SelectFromRotation(): Saved seed data to datastore, DataType={0}, DataKey={1}, DataValue={2}, Record={3}", seedFromDataTypeMap[key], key, keyValue, doc.InnerXml);
         }

         //Return it
         return ev;
      }

      private static DateTime DateAttribute(XElement e, string name, DateTime dt)
      {
         XAttribute attr = e.Attribute(name);
         if (attr != null)
         {
            return DateTime.Parse(attr.Value);
         }
         else
         {
            return dt;
         }
      }
      private static TimeSpan TimespanAttribute(XElement e, string name, TimeSpan ts)
      {
         XAttribute attr = e.Attribute(name);
         if (attr != null)
         {
            return TimeSpan.Parse(attr.Value);
         }
         else
         {
            return ts;
         }
      }
      /// <summary>
      /// A missing date means today. A missing time takes dfltTm, so an undated event runs from
      /// 00:00:00 to 23:59:59 today. A malformed date or time throws a FormatException while the
      /// events are enumerated.
      /// </summary>
      private static DateTime MakeFullDateTime(XElement elem, string arg_date, string arg_time, string dfltTm)
      {
         XAttribute xDate = elem.Attribute(arg_date);
         XAttribute xTime = elem.Attribute(arg_time);
         string timeStr = "";
         DateTime dt = DateTime.Today;   // default to today

         timeStr = xTime == null ? dfltTm : xTime.Value;

         // If the date is missing, it stays "today"
         if (xDate != null)
         {
            dt = DateTime.Parse(xDate.Value);
         }

         return dt + TimeSpan.Parse(timeStr);
      }

      /// <summary>
      /// The search pattern is eventFilePath\Text.*, so any extension matches. An empty FilePath
      /// makes every LocalImage event invalid.
      /// </summary>
      private static bool DoesEventFileExist(string eventText, string eventFilePath)
      {
         bool eventFileExists = false;
         string eventFilePathExt = "";
         if (string.IsNullOrEmpty(eventFilePath) == false)
         {
            // change onto destination folder location
            eventFilePathExt = FileUtility.GetFullFilePath(eventFilePath);

            // add extensions to filenames to allow searches to match
            eventFilePathExt = FileUtility.GetFullFilePath(string.Format(@"{0}\{1}.*", eventFilePathExt, eventText));
         }

         if (string.IsNullOrEmpty(eventFilePathExt) == false)
         {
            eventFileExists = FileUtility.DoesFileExist(eventFilePathExt);
         }

         return eventFileExists;
      }

      /// <summary>
      /// Negative ids are ignored, which leaves the rotation where it was.
      /// </summary>
      private static void SetEventRotation(string key, int id)
      {
         // if id = -1, skip it. -1 means no match was seleced by location logic when there was a match to be made configured in Selrefen country code
         if (id >= 0)
         {
            rotationIdMap[key] = id;
            Log.Debug("EventDataRecord:SetEventRotation(): Setting id to {0} for key {1}", id.ToString(), key);
         }
      }

      /// <summary>
      /// Called when default local image or some other non-daily refresh rotation is signaled (ie: Using network cache in place of daily refresh)
      /// </summary>
      public static void SeedOnDemandEventRotations()
      {
         var seededRotations = new List<string>();
         // The keys are copied first because SeedEventRotation writes to rotationIdMap. Changing
         // the dictionary while enumerating it directly would throw.
         foreach(string key in rotationIdMap.Keys)
         {
            seededRotations.Add(key);
         }

         foreach (string key in seededRotations)
         {
            // Seeding runs only for on-demand keys that have the data type, the key and the field
            // set. Only keys that have already rotated at least once are visited.
            if ((string.IsNullOrEmpty(seedTypeMap[key]) == false && seedTypeMap[key].ToLower() == SEED_TYPE_ON_DEMAND.ToLower()) &&
               (string.IsNullOrEmpty(seedFromDataTypeMap[key]) == false && string.IsNullOrEmpty(seedFromKeyMap[key]) == false && string.IsNullOrEmpty(seedFromFieldMap[key]) == false))
            {
               SeedEventRotation(key);
            }
         }
      }
      private static void SeedEventRotation(string key)
      {
         //Start applying seed
         bool iterationHasOccurred = false;
         try
         {
            DataAccessLayer dal = new DataAccessLayer();
            XmlDocument doc = dal.Get(seedFromDataTypeMap[key], seedFromKeyMap[key]);
            if (doc != null)
            {
               // The path is DataType/Field inside the document returned for the seed key. The
               // field's inner XML is the value matched against event keys or texts.
               XmlNode seedFromField = doc.SelectSingleNode(seedFromDataTypeMap[key] + "/" + seedFromFieldMap[key]);
               if (seedFromField != null)
               {
                  string seedCreationTime = seedFromField.InnerXml;

                  if (string.IsNullOrEmpty(seedCreationTime) == false)
                  {
                     //-- Create the New Rotation... --
                     iterationHasOccurred = true;

                     //Simple algorithm.  Loop through the index of the playlist until we find 1 that matches our time qualification.
                     // walk through the carousel until you get to one with the seed file in it, this is your new value
                     //    that becomes the next rotation frame on a splash or main bg signon event
                     SetEventRotationAtValue(key, seedCreationTime, seedFromOffsetMap[key]);

                     Log.Debug("SeedEventRotation succeeded in EventDataRecord for key={0}, SeedType={1}, SeedFromDataType={2}, SeedFromKey={3}, SeedFromField={4}, SeedFromOffset={5}",
                        key, seedTypeMap[key], seedFromDataTypeMap[key], seedFromKeyMap[key], seedFromFieldMap[key], seedFromOffsetMap[key].ToString());
                  }
               }
            }

            //If we didn't successfully find our rotation, just start from the beginning
            if (iterationHasOccurred == false)
            {
               SetEventRotation(key, 0);
            }
         }
         catch (Exception e)
         {
            Log.Warning("SeedEventRotation failed in EventDataRecord for key={0}, SeedType={1}, SeedFromDataType={2}, SeedFromKey={3}, SeedFromField={4}, SeedFromOffset={5}, Reason: {6}",
               key, seedTypeMap[key], seedFromDataTypeMap[key], seedFromKeyMap[key], seedFromFieldMap[key], seedFromOffsetMap[key].ToString(), e.Message);
         }
      }
   
      private static int SetEventRotationAtValue(string key, string valueToMatch, int offset=0)
      {
         int begPos = 0;
         bool foundValue = false;
         string thisEvent = "";
         string firstEvent = "";
         // MaxIters bounds the search when the rendered XML never repeats the first value, for
         // example when the active set changes during the loop.
         int MaxIters = 100000;
         int i = 0;
         XDocument doc = GetEventDocument(key);
         if (doc == null) { return begPos; }
         Dictionary<string, string> eventParams =  GetEventParams(key, doc, null);
         // Assumes the event being searched for, has NOT expired as of now.
         while(foundValue == false && i < MaxIters)
         {
            // Each call advances rotationIdMap[key] by one through SelectFromRotation, so this
            // loop walks the rotation. When the XML matches, the loop stops with the id already
            // one past the matching event. The next display then shows the event after the match.
            thisEvent = GetEventRecord(key, doc, eventParams);
            if(i == 0)
            {
               // The loop stops when the first rendered XML comes round again. If two different
               // events render identical XML, the search ends early and the rotation is reset to
               // 0.
               firstEvent = thisEvent; // save the first event so we can check whether we looped the entire rotation and didnt find one
            }
            else if (firstEvent == thisEvent)
            {
               // nothing in the rotation matched, so start at the beginning of the rotation (begPos = 0) and stop looking
               Log.Debug("SetEventRotationAtValue: key={0}, valueToMatch={1}, offset={2}. Looped all the way around, index = {3}", key, valueToMatch, offset, i.ToString());
               SetEventRotation(key, 0);
               break;
            }
            XmlDocument eventDoc = new XmlDocument();
            eventDoc.LoadXml(thisEvent);
            XmlNode eventNode = null;
            if (eventDoc.SelectSingleNode("event/text[@key]") != null)
            {
               // valueToMatch is concatenated into the XPath. A value containing a single quote
               // makes the expression invalid, and the exception is caught by the caller,
               // SeedEventRotation.
               eventNode = eventDoc.SelectSingleNode("event/text[@key='" + valueToMatch + "']");
               if(eventNode != null)
               {
                  foundValue = true; // this is needed for SatEdu CDs which contains .../text[@key] nodes where we need to match the key fie
               }

            }
            else
            {
               eventNode = eventDoc.SelectSingleNode("event/text");
               if (eventNode != null && eventNode.InnerXml.ToLower() == valueToMatch.ToLower())
               {
                  foundValue = true; // this is needed for "everyday" CDs which DONT contain .../text[@key] nodes where we need to match the text (the only thing that is different)
               }
            }
            i++;
         }
         // The indexer throws if key never entered rotationIdMap. That happens when GetEventRecord
         // returned null on the first pass, because no events are active and there is no
         // LocalImage default.
         begPos = rotationIdMap[key];
         
         // Only increment t he offset if the value was matched, to avoid doing something "un-known"
         if(foundValue == true && offset != 0)
         {
            SetEventRotation(key, rotationIdMap[key] + offset);
            begPos += offset;
         }

         return begPos;
      }

      private class EventInfo
      {
         public DateTime StartDate;
         public DateTime EndDate;
         public string Text;
         public string TextKey;
         public string Logo;
         public string SystemId;
         public string HeadendId;
         public string MsoCode;
         public string StateCode;
         public string DmaCode;
         public string AreaServed;
      }
   }
}
