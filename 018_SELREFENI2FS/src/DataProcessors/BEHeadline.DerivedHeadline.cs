/*
 * Helps derive headlines. getMatchingLocations hands the bulletin's bLocCd nodes and the primary
 * locations to separateLandAndMarineLocations. addDerivedHeadline turns one event and location
 * into one DerivedBEHeadline add.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  public static partial class BEHeadline {
    internal static Tuple<IEnumerable<string>, IEnumerable<string>> getMatchingLocations(string primaryCounty, string primaryZone, string primaryMarineZone, XmlElement record) {
      return BEHeadline.separateLandAndMarineLocations(primaryCounty, primaryZone, primaryMarineZone, record.SelectNodes("BEHdr/bLocations/bLocCd"));
    }

    /// <summary>
    /// The headline style sheet over the bulletin for one event and location.
    /// </summary>
    internal static DataProcessor.Action addDerivedHeadline(string bLocCd, XmlNode bEvent, int idx, XmlDocument doc, string headlineType, XslCompiledTransform headlineXsl) {
      // headlineType goes into the style sheet arguments in the place where the crawl passes
      // "Crawl".
      XmlDocument headline = SETools.TranslateXmlDocument(doc, headlineXsl, BECommon.getXslArgs(bEvent, doc, bLocCd, idx, headlineType));
      return DataProcessor.Action.NewAdd("DerivedBEHeadline", headline.DocumentElement);
    }
  }
}
