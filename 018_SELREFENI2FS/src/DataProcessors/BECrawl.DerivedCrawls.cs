using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  public static partial class BECrawl {
    /// <summary>
    /// The crawl style sheet over the bulletin for one event (its index among the events) and
    /// one location.
    /// </summary>
    internal static XmlDocument transformDocument(XmlDocument doc, XmlNode bEvent, string bLocCd, XslCompiledTransform crawlXsl) {
      int idx = bEvent.SelectNodes("preceding-sibling::bEvent").Count;
      return SETools.TranslateXmlDocument(doc, crawlXsl, BECommon.getXslArgs(bEvent, doc, bLocCd, idx, "Crawl"));
    }

    /// <summary>
    /// One DerivedBECrawl for each event of the bulletin and each selected location.
    /// </summary>
    internal static IEnumerable<DataProcessor.Action> storeDerivedBECrawl<a>(a ctx, XmlElement record, IEnumerable<string> locs, XslCompiledTransform crawlXsl) {
      XmlDocument doc = DataProcessor.recordDocument(record);
      return SeqModule.ToList(SeqModule.Collect<XmlNode, IEnumerable<DataProcessor.Action>, DataProcessor.Action>(FuncConvert.ToFSharpFunc<XmlNode, IEnumerable<DataProcessor.Action>>(bEvent => BECrawl.makeDerivedRecords(doc, bEvent, crawlXsl).Invoke(locs)), SeqModule.Cast<XmlNode>(doc.DocumentElement.SelectNodes("BEHdr/bEvent"))));
    }
  }
}
