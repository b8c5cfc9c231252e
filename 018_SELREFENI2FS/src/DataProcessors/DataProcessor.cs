using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.SE.Audio;
using SELREFEN.Util;

namespace SELREFEN.I2.FS.DataProcessors
{
    /// <summary>
    /// What the data processors share: the actions they return for StoreData to carry out, the
    /// context they run in, and the date, configuration and audio helpers of the records.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class DataProcessor
    {
        /// <summary>
        /// Add stores an element under a record type, Delete removes a key of a record type,
        /// WorkRequest queues a job once the document is stored.
        /// </summary>
        [Serializable]
        public abstract class Action
        {
            public sealed class Add : Action
            {
                internal readonly string item1;
                internal readonly XmlElement item2;
                internal Add(string item1, XmlElement item2) { this.item1 = item1; this.item2 = item2; }
            }

            public sealed class Delete : Action
            {
                internal readonly string item1;
                internal readonly string item2;
                internal Delete(string item1, string item2) { this.item1 = item1; this.item2 = item2; }
            }

            public sealed class WorkRequest : Action
            {
                internal readonly string item;
                internal WorkRequest(string item) { this.item = item; }
            }

            public static Action NewAdd(string item1, XmlElement item2) { return new Add(item1, item2); }

            public static Action NewDelete(string item1, string item2) { return new Delete(item1, item2); }

            public static Action NewWorkRequest(string item) { return new WorkRequest(item); }
        }

        /// <summary>
        /// The data store of the document being processed and the type of its records.
        /// </summary>
        public class ProcessingContext
        {
            public ProcessingContext(DataAccessLayer dataAccessLayer, string recordType)
            {
                this.dataAccessLayer = dataAccessLayer;
                this.recordType = recordType;
            }

            public DataAccessLayer dataAccessLayer { get; private set; }

            public string recordType { get; private set; }
        }

        /// <summary>
        /// The intro clips said before a record's own vocal sequence, by record type:
        /// AudioIntroConfig/&lt;type&gt;/intro code="..".
        /// </summary>
        public static string audioIntroConfig
        {
            get { return Path.Combine(Config.ManagedConfigRoot, "AudioIntroConfig.xml"); }
        }

        public static readonly FileObjectCache<XmlDocument> aicCache = new FileObjectCache<XmlDocument>(loadDocument);

        private static XmlDocument loadDocument(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        /// <summary>
        /// A copy of the record alone in a document, for the style sheets and the processors that
        /// change it.
        /// </summary>
        public static XmlDocument recordDocument(XmlNode record)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.ImportNode(record, true));
            return doc;
        }

        /// <summary>
        /// A copy of the record that shows when it was processed (&lt;header&gt;/procTm, now, as
        /// RefreshData re-stamps it), unless it says so itself.
        /// </summary>
        public static XmlElement stampProcTm(XmlElement record, string header)
        {
            XmlElement copy = recordDocument(record).DocumentElement;
            XmlNode hdr = copy.SelectSingleNode(header) ?? XmlProcessor.appendElement(copy, header);
            if (hdr.SelectSingleNode("procTm") == null)
            {
                XmlProcessor.appendTextElement(hdr, "procTm", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            }
            return copy;
        }

        public static XmlDocument getMachineProductCfg()
        {
            return loadDocument(Path.Combine(Config.ManagedConfigRoot, "MachineProductCfg.xml"));
        }

        public static void addSimpleAudioSeq(AudioCodeParser parser, IEnumerable aicNodes)
        {
            if (aicNodes == null) return;
            foreach (XmlNode intro in aicNodes)
            {
                parser.AddAudioCode(XmlUtil.GetAttr(intro, "code"));
            }
        }

        /// <summary>
        /// The local time at xpath (ISO 8601 with its offset, e.g. 2024-12-25T07:00:00-0500) as
        /// it reads on the clock there; null when the record has none.
        /// </summary>
        private static DateTime? getLocalTime(XmlNode record, string xpath)
        {
            string text = XmlUtil.GetNodeValue(record.SelectSingleNode(xpath));
            if (string.IsNullOrEmpty(text)) return null;
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).DateTime;
        }

        /// <summary>
        /// The day of the local time at xpath as MMddyyyy, or "" when there is none.
        /// </summary>
        public static string getDatePartStr(XmlNode record, string xpath)
        {
            return getDateTimeStr(record, xpath, "MMddyyyy");
        }

        public static string getDateTimeStr(XmlNode record, string xpath, string format)
        {
            DateTime? time = getLocalTime(record, xpath);
            return time.HasValue ? time.Value.ToString(format, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// The UTC time of the epoch seconds at xpath.
        /// </summary>
        public static DateTime getDateTimeFromEpoch(XmlNode record, string xpath)
        {
            double seconds = double.Parse(record.SelectSingleNode(xpath).InnerText, CultureInfo.InvariantCulture);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
