/*
 * Derives crawl records from a BE record for the locations named in the configuration document.
 * processCrawl joins four location settings into one comma-terminated list.
 * chooseSelectedLocations keeps the record's bLocCd codes found in that list, and
 * storeDerivedBECrawl turns them into actions. makeDerivedRecords supplies a per-location
 * transform that keeps only outputs carrying a language node. Actions deleting earlier
 * DerivedBECrawl records are included whenever issuedByNationalOffice does not flag the record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.SE.Util;
using SELREFEN.I2.FS;
using SELREFEN.SE.Audio;
using System.Xml.XPath;
using SELREFEN.I2.Util;
using SELREFEN.Util;

   
namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class BECrawl {
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static FSharpFunc<IEnumerable<string>, IEnumerable<DataProcessor.Action>> makeDerivedRecords(XmlDocument doc, XmlNode bEvent, XslCompiledTransform crawlXsl) {
      // Each location code runs the XSLT over the event. A result without
      // DerivedBECrawl/BEData/bLang is dropped, because returning null is F#'s None and Choose
      // skips it.
      Converter<string, FSharpOption<DataProcessor.Action>> _arg1 = (string bLocCd) => {
        XmlDocument item = BECrawl.transformDocument(doc, bEvent, bLocCd, crawlXsl);
        if (!object.ReferenceEquals(item.SelectSingleNode("DerivedBECrawl/BEData/bLang"), null)) {
          return FSharpOption<DataProcessor.Action>.Some(DataProcessor.Action.NewAdd("DerivedBECrawl", item.DocumentElement));
        }
        return null;
      };
      FSharpFunc<string, FSharpOption<DataProcessor.Action>> chooser = FuncConvert.ToFSharpFunc<string, FSharpOption<DataProcessor.Action>>(_arg1);
      // The returned function is lazy: the transforms run only when the resulting sequence is
      // enumerated, once per location code.
      return FuncConvert.ToFSharpFunc<IEnumerable<string>, IEnumerable<DataProcessor.Action>>(source => {
        return SeqModule.Choose<string, DataProcessor.Action>(chooser, source);
      });
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static IEnumerable<string> chooseSelectedLocations(XmlElement record, string interestLocations) {
      Converter<XmlNode, FSharpOption<string>> _arg1 = (XmlNode bLocCd) => {
        string innerText = bLocCd.InnerText;
        // Membership is a substring test of the code plus a trailing comma against the joined
        // list. For example, code X2 in "X1,X2,Z1," matches through "X2,".
        if (interestLocations.Contains(string.Concat(innerText, ","))) {
          return FSharpOption<string>.Some(bLocCd.InnerText);
        }
        return null;
      };
      return SeqModule.Choose<XmlNode, string>(FuncConvert.ToFSharpFunc<XmlNode, FSharpOption<string>>(_arg1), SeqModule.Cast<XmlNode>(record.SelectNodes("BEHdr/bLocations/bLocCd")));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    internal static FSharpList<DataProcessor.Action> processCrawl(XmlDocument mpc, XslCompiledTransform crawlXsl, DataProcessor.ProcessingContext ctx, XmlElement record) {
      if (BECommon.issuedByNationalOffice(record)) {
        return FSharpList<DataProcessor.Action>.Empty;
      }
      string nodeArrtibuteValue = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "primaryCounty", "']")));
      string nodeArrtibuteValue2 = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "secondaryCounties", "']")));
      string nodeArrtibuteValue3 = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "primaryZone", "']")));
      string nodeArrtibuteValue4 = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "secondaryZones", "']")));
      // Each setting is followed by a comma so the last code also ends in one, which the
      // code-plus-comma test needs. Spaces are stripped next, so "X2, X3" becomes "X2,X3".
      string interestLocations = string.Concat(nodeArrtibuteValue, ",", nodeArrtibuteValue2, ",", nodeArrtibuteValue3, ",", nodeArrtibuteValue4, ",");
      string val_interestLocations = interestLocations.Replace(" ", "");
      IEnumerable<string> val_locs = BECrawl.chooseSelectedLocations(record, val_interestLocations);
      IEnumerable<DataProcessor.Action> val_oldActions = BECommon.deleteOldRecords(ctx, record, "DerivedBECrawl");
      // With matches, the result is a bulletinJob work request, then the deletions, then the new
      // derived records. With none, only the deletions are returned.
      if (!SeqModule.IsEmpty<string>(val_locs)) {
        IEnumerable<DataProcessor.Action> val_m = BECrawl.storeDerivedBECrawl<DataProcessor.ProcessingContext>(ctx, record, val_locs, crawlXsl);
        return new FSharpList<DataProcessor.Action>(DataProcessor.Action.NewWorkRequest("bulletinJob"), SeqModule.ToList<DataProcessor.Action>(SeqModule.Concat<IEnumerable<DataProcessor.Action>, DataProcessor.Action>(new FSharpList<IEnumerable<DataProcessor.Action>>(val_oldActions, new FSharpList<IEnumerable<DataProcessor.Action>>(val_m, FSharpList<IEnumerable<DataProcessor.Action>>.Empty)))));
      }
      return SeqModule.ToList<DataProcessor.Action>(val_oldActions);
    }
  }
}
