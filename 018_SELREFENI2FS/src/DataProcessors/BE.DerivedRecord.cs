/*
 * Turns a bulletin record into an Add action for a DerivedBERecord element that carries the
 * record's event key and a copy of the record's children.
 */
using System;
using System.Xml;
using Microsoft.FSharp.Core;

namespace SELREFEN.I2.FS.DataProcessors {
  public static partial class BE {
    /// <summary>
    /// The bulletin as a DerivedBERecord, keyed by its event (office_phenomenon_significance_ETN,
    /// the beRecordKey of its crawls).
    /// </summary>
    internal static DataProcessor.Action makeDerivedRecord(XmlElement record) {
      Tuple<XmlDocument, XmlNode> tuple = XmlProcessor.createDocument("DerivedBERecord");
      XmlNode bEvent = record.SelectSingleNode("BEHdr/bEvent");
      // Only the first bEvent counts, and a missing node throws a NullReferenceException.
      XmlProcessor.appendAttribute(tuple.Item2, "beRecordKey", string.Join("_", bEvent.SelectSingleNode("eOfficeId").InnerText, bEvent.SelectSingleNode("ePhenom").InnerText, bEvent.SelectSingleNode("eSgnfcnc").InnerText, bEvent.SelectSingleNode("eETN").InnerText));
      // Replacing the children leaves the beRecordKey attribute in place.
      tuple.Item2.InnerXml = record.InnerXml;
      return DataProcessor.Action.NewAdd("DerivedBERecord", (XmlElement)tuple.Item2);
    }
  }
}
