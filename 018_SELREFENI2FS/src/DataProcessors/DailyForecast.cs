/*
 * Copies a daily forecast record into a new document with a key and a processing time. It then
 * gives each forecast's day and night parts a vocalLocal element holding the vocal code and an
 * audio sequence. processRecord drives this: createDailyForecastDocument builds the document, and
 * createVocalLocal calls getAudioParser. getAudioParser appends the vocalLocal element and returns
 * a parser aimed at its vocalSeq child.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.SE.Util;
using SELREFEN.I2.FS;
using SELREFEN.SE.Audio;
using System.Xml.XPath;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;

   
namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class DailyForecast {
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static Tuple<string, AudioCodeParser> getAudioParser(XmlElement dfData, string nodeName) {
      XmlDocument ownerDocument = dfData.OwnerDocument;
      string item = string.Concat(nodeName, "/");
      string datePartStr = DataProcessor.getDatePartStr(dfData, string.Concat(item, "fcst_valid_local"));
      // A part with no valid date yields an empty code and a null parser, and nothing is appended
      // to dfData.
      if (string.Equals(datePartStr, "")) {
        return new Tuple<string, AudioCodeParser>("", null);
      }
      XmlElement val_destination = ownerDocument.CreateElement("vocalLocal");
      val_destination.SetAttribute("locValDay", datePartStr);
      val_destination.SetAttribute("locValTm", DataProcessor.getDateTimeStr(dfData, string.Concat(item, "fcst_valid_local"), "HHmmss"));
      string nodeValue = XmlUtil.GetNodeValue(dfData.SelectSingleNode(string.Concat(item, "vocal_key")));
      XmlNode val_destination2 = val_destination;
      XmlNode item2 = XmlProcessor.appendTextElement(val_destination2, "vocalCd", nodeValue);
      // val_destination2 is reused and now points at the vocalSeq child, so the parser writes into
      // vocalSeq rather than into vocalLocal.
      val_destination2 = XmlProcessor.appendElement(val_destination, "vocalSeq");
      item2 = dfData.AppendChild(val_destination);
      return new Tuple<string, AudioCodeParser>(nodeValue, new AudioCodeParser(ownerDocument, val_destination2));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static void createVocalLocal(XmlElement dfData, string nodeName, IEnumerable aicNodes) {
      Tuple<string, AudioCodeParser> tuple = DailyForecast.getAudioParser(dfData, nodeName);
      string vocalCode = tuple.Item1;
      AudioCodeParser audioParser = tuple.Item2;
      // An empty code covers two cases. With a missing date the parser is null. With an empty
      // vocal_key, vocalLocal has already been appended but gets no audio sequence.
      if (string.Equals(vocalCode, "")) {
        return;
      }
      DataProcessor.addSimpleAudioSeq(audioParser, aicNodes);
      audioParser.CreateAudioSeqFromVocalCode(vocalCode);
    }

    internal static Tuple<XmlDocument, XmlNode> createDailyForecastDocument(XmlElement record) {
      string key = DataAccessLayer.GetKey(record, (DataRecordDescriptor)DataDescriptor.CreateFromDataType("DailyForecast"));
      Tuple<XmlDocument, XmlNode> tuple = XmlProcessor.createDocument("DailyForecast");
      XmlNode item = tuple.Item2;
      XmlDocument item2 = tuple.Item1;
      // A fragment takes the record's children, not the record element itself, so they land
      // directly under the new root.
      XmlDocumentFragment fragment = item2.CreateDocumentFragment();
      fragment.InnerXml = record.InnerXml;
      item2.DocumentElement.AppendChild(fragment);
      XmlProcessor.appendTextElement(item, "key", key);
      // procTm is the epoch value in metadata/expire_time_gmt, converted by
      // DataProcessor.getDateTimeFromEpoch and formatted as 14 digits, year through second.
      string procTm = DataProcessor.getDateTimeFromEpoch(record, "metadata/expire_time_gmt").ToString("yyyyMMddHHmmss");
      XmlProcessor.appendTextElement(item, "procTm", procTm);
      return new Tuple<XmlDocument, XmlNode>(item2, item);
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpList<DataProcessor.Action> processRecord<a>(IEnumerable aicNodes, a ctx, XmlElement record) {
      Tuple<XmlDocument, XmlNode> tuple = DailyForecast.createDailyForecastDocument(record);
      XmlNode item = tuple.Item2;
      // Each forecasts/forecast node is processed for day, then night, and both append to the same
      // forecast element.
      Converter<XmlElement, Unit> _arg1 = (XmlElement dfData) => {
        DailyForecast.createVocalLocal(dfData, "day", aicNodes);
        DailyForecast.createVocalLocal(dfData, "night", aicNodes);
        return null;
      };
      SeqModule.Iterate<XmlElement>(FuncConvert.ToFSharpFunc<XmlElement, Unit>(_arg1), SeqModule.Cast<XmlElement>(item.SelectNodes("forecasts/forecast")));
      return new FSharpList<DataProcessor.Action>(DataProcessor.Action.NewAdd(item.Name, (XmlElement)item), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
