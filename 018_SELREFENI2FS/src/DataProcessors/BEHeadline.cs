/*
 * Builds derived headline records from a BE record for the configured primary locations.
 * processHeadline reads the primary county, zone and marine zone settings and gets a pair of
 * location lists from getMatchingLocations. It calls storeDerivedBEHeadline for the first list
 * with type Headline and for the second with MarineHeadline. storeDerivedBEHeadline copies the
 * record into its own document and pairs every bEvent with every location through
 * addDerivedHeadline. separateLandAndMarineLocations splits location nodes into a land list and a
 * marine list.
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
  public static partial class BEHeadline {
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    internal static IEnumerable<DataProcessor.Action> storeDerivedBEHeadline<a>(a ctx, XmlNode record, IEnumerable<string> foundLocations, string headlineType, XslCompiledTransform headlineXsl) {
      XmlDocument val_doc = new XmlDocument();
      // ImportNode with deep=true copies the record and all its descendants into val_doc, which
      // every addDerivedHeadline call receives as its document.
      XmlNode item = val_doc.AppendChild(val_doc.ImportNode(record, true));
      IEnumerable<DataProcessor.Action> result;
      try {
        // The outer function takes the event index supplied by JobCommon.collecti, and the inner
        // one takes the bEvent node. Each location in foundLocations yields one action for that
        // event.
        FSharpFunc<int, FSharpFunc<XmlNode, IEnumerable<DataProcessor.Action>>> _arg2 = FuncConvert.ToFSharpFunc<int, FSharpFunc<XmlNode, IEnumerable<DataProcessor.Action>>>(idx => {
          return FuncConvert.ToFSharpFunc<XmlNode, IEnumerable<DataProcessor.Action>>(bEvent => {
            Converter<string, DataProcessor.Action> _arg3 = (string bLocCd) => {
              return BEHeadline.addDerivedHeadline(bLocCd, bEvent, idx, val_doc, headlineType, headlineXsl);
            };
            return SeqModule.Map<string, DataProcessor.Action>(FuncConvert.ToFSharpFunc<string, DataProcessor.Action>(_arg3), foundLocations);
          });
        });
        result = JobCommon.collecti<XmlNode, IEnumerable<DataProcessor.Action>, DataProcessor.Action>(_arg2, SeqModule.Cast<XmlNode>(val_doc.DocumentElement.SelectNodes("BEHdr/bEvent")));
      } catch (Exception ex) {
        JobCommon.logError<FSharpFunc<Exception, Unit>>(new PrintfFormat<FSharpFunc<Exception, Unit>, Unit, string, Unit, Exception>("could not store derived be headline %A")).Invoke(ex);
        result = SeqModule.Empty<DataProcessor.Action>();
      }
     return result;
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    internal static Tuple<IEnumerable<string>, IEnumerable<string>> separateLandAndMarineLocations(string primaryCounty, string primaryZone, string primaryMarineZone, IEnumerable locations) {
      // Codes come from each node's InnerText. The land list keeps codes equal to primaryCounty or
      // primaryZone, the marine list keeps those equal to primaryMarineZone, and duplicates are
      // kept. For example, codes C1, Z1, M1, Q9 with county C1, zone Z1 and marine M1 give ({C1,
      // Z1}, {M1}), and Q9 is dropped.
      IEnumerable<string> val_location_codes = SeqModule.Map<XmlNode, string>(FuncConvert.ToFSharpFunc<XmlNode, string>(loc => {
        return loc.InnerText;
      }), SeqModule.Cast<XmlNode>(locations));
      Converter<string, bool> _arg1 = (string loc) => {
        if (string.Equals(loc, primaryCounty)) {
          return true;
        }
        return string.Equals(loc, primaryZone);
      };
      return new Tuple<IEnumerable<string>, IEnumerable<string>>(SeqModule.Filter<string>(FuncConvert.ToFSharpFunc<string, bool>(_arg1), val_location_codes), SeqModule.Filter<string>(FuncConvert.ToFSharpFunc<string, bool>(x => {
        return string.Equals(primaryMarineZone, x);
      }), val_location_codes));
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    internal static FSharpList<DataProcessor.Action> processHeadline(XmlDocument mpc, XslCompiledTransform headlineXsl, DataProcessor.ProcessingContext ctx, XmlElement record) {
      if (BECommon.issuedByNationalOffice(record)) {
        return FSharpList<DataProcessor.Action>.Empty;
      }
      string nodeArrtibuteValue = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "primaryCounty", "']")));
      string nodeArrtibuteValue2 = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "primaryZone", "']")));
      string nodeArrtibuteValue3 = JobCommon.getNodeArrtibuteValue(mpc.SelectSingleNode(string.Concat("//ConfigItem[@key='", "primaryMarineZone", "']")));
      Tuple<IEnumerable<string>, IEnumerable<string>> tuple = BEHeadline.getMatchingLocations(nodeArrtibuteValue, nodeArrtibuteValue2, nodeArrtibuteValue3, record);
      IEnumerable<string> item = tuple.Item2;
      IEnumerable<string> item2 = tuple.Item1;
      IEnumerable<DataProcessor.Action> val_oldActions = BECommon.deleteOldRecords(ctx, record, "DerivedBEHeadline");
      // When neither list has a location, only the deletions of old DerivedBEHeadline records are
      // returned, with no headlineJob request.
      if (SeqModule.IsEmpty<string>(item2) && SeqModule.IsEmpty<string>(item)) {
        return SeqModule.ToList<DataProcessor.Action>(val_oldActions);
      }
      IEnumerable<DataProcessor.Action> val_h = BEHeadline.storeDerivedBEHeadline<DataProcessor.ProcessingContext>(ctx, record, item2, "Headline", headlineXsl);
      IEnumerable<DataProcessor.Action> val_m = BEHeadline.storeDerivedBEHeadline<DataProcessor.ProcessingContext>(ctx, record, item, "MarineHeadline", headlineXsl);
      // Result order: the headlineJob work request, then the deletions, then the Headline actions,
      // then the MarineHeadline actions.
      return new FSharpList<DataProcessor.Action>(DataProcessor.Action.NewWorkRequest("headlineJob"), SeqModule.ToList<DataProcessor.Action>(SeqModule.Concat<IEnumerable<DataProcessor.Action>, DataProcessor.Action>(new FSharpList<IEnumerable<DataProcessor.Action>>(val_oldActions, new FSharpList<IEnumerable<DataProcessor.Action>>(val_h, new FSharpList<IEnumerable<DataProcessor.Action>>(val_m, FSharpList<IEnumerable<DataProcessor.Action>>.Empty))))));
    }  
  }
}
