/*
 * Prepares current-observation data for storage. setup reads the local observation day, the
 * temperature and an expiry-based processing time from a record, then fetches the stored derived
 * actuals record for that location and day. createFromNull builds a fresh DerivedActualsRecord
 * document whose low and high temperatures both start at the current reading. createVocalSequence
 * stamps the observation document with procTm and an audio sequence, then returns it as an Add
 * action.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;
using SELREFEN.SE.Audio;

using Microsoft.FSharp.Core;
using System.Collections;

namespace SELREFEN.I2.FS.DataProcessors {
    public static partial class CurrentObservations {

        

        static FSharpOption<DataProcessor.Action> createVocalSequence(XmlDocument doc, IEnumerable aicNodes) {
            // Add update record trigger -- procTm
            var obsTm = DataProcessor.getDateTimeFromEpoch(doc.DocumentElement, "metadata/expire_time_gmt");
            // procTm is the metadata expiry time in yyyyMMddHHmmss form; it is appended to the
            // root as the update trigger.
            var procTm = obsTm.ToString("yyyyMMddHHmmss");
            var procTmNode = XmlProcessor.appendTextElement(doc.DocumentElement, "procTm", procTm);


            // See if there is a vocal sequence
            var seqNode = XmlProcessor.appendElement(doc.DocumentElement, "vocalSeq");
            // The parser writes into the vocalSeq element. Simple audio codes from aicNodes are
            // added first, then the sequence for the observation's vocal_key.
            var acp = new AudioCodeParser(doc, seqNode);

            DataProcessor.addSimpleAudioSeq(acp, aicNodes);
            acp.CreateAudioSeqFromVocalCode(XmlUtil.GetNodeValue(doc.SelectSingleNode("//observation/vocal_key")));

            return FSharpOption<DataProcessor.Action>.Some(DataProcessor.Action.NewAdd(doc.DocumentElement.Name, doc.DocumentElement));
        }

        // Create a new document that contains the actuals key
        static XmlDocument createFromNull(string recordKey, string sDay, string sObsProcTm, string actualsKey, string sTemp) {
            var pair = XmlProcessor.createDocument("DerivedActualsRecord");
            var root = pair.Item2;
            var doc = pair.Item1;

            var acHdrNode = XmlProcessor.appendElement(root, "ACHdr");
            var cNode = XmlProcessor.appendTextElement(acHdrNode, "ACid", recordKey);
            // Swaps the two four-character halves of sDay, as the almanac date attribute does;
            // sDay must be at least eight characters long.
            var sDateString = sDay.Substring(4, 4) + sDay.Substring(0, 4);
            cNode = XmlProcessor.appendTextElement(acHdrNode, "ACobsDt", sDateString);
            cNode = XmlProcessor.appendTextElement(acHdrNode, "procTm", sObsProcTm);
            cNode = XmlProcessor.appendTextElement(acHdrNode, "key", actualsKey);

            var acDataNode = XmlProcessor.appendElement(root, "ACData");
            // A new record holds one observation, so the low and high temperatures both start at
            // sTemp; ACprcp is added empty.
            var tempNode = XmlProcessor.appendTextElement(acDataNode, "ACloTmpF", sTemp);
            tempNode = XmlProcessor.appendTextElement(acDataNode, "AChiTmpF", sTemp);
            tempNode = XmlProcessor.appendElement(acDataNode, "ACprcp");

            return doc;
        }


        static FSharpOption<Tuple<string, string, string, string, string, XmlDocument>> setup(XmlElement record, DataProcessor.ProcessingContext ctx) {
            // The expiration time.   We won't be getting data after this.

            var sDay = DataProcessor.getDatePartStr(record, "observation/obs_time_local");
            var sTemp = record.SelectSingleNode("observation/imperial/temp").InnerText;

            var sObsProcTm = DataProcessor.getDateTimeFromEpoch(record, "metadata/expire_time_gmt").ToString("yyyyMMddHHmmss");

            // Returns null, which F# treats as None, when any of the three values is empty, before
            // any key is built or storage is read.
            if (string.IsNullOrEmpty(sDay) || string.IsNullOrEmpty(sTemp) || string.IsNullOrEmpty(sObsProcTm)) { return null; }

            var recordKey = DataAccessLayer.GetKey(record, (DataRecordDescriptor)DataDescriptor.CreateFromDataType("CurrentObservations"));
            // Gives one derived actuals record per record key and observation day; for example,
            // key K and day value D give "K-D".
            var actualsKey = recordKey + "-" + sDay;

            var derivedActualsDoc = ctx.dataAccessLayer.Get("DerivedActualsRecord", actualsKey);

            // Tuple order is day, temperature, processing time, record key, actuals key, then the
            // fetched document.
            return FSharpOption<Tuple<string, string, string, string, string, XmlDocument>>.Some(new Tuple<string, string, string, string, string, XmlDocument>(sDay, sTemp, sObsProcTm, recordKey, actualsKey, derivedActualsDoc));
        }
       
    }
}
