/*
 * Builds the inputs for derived-bulletin processing: XSLT argument lists from a bulletin event,
 * and work-request plus delete actions for stored records that match the event. getXslArgs reads
 * four event fields and the record language, logs the resulting key, and hands an ordered list of
 * name/value pairs to makeXsltArgumentList, which adds each pair through AddXsltParam. genDeletes
 * builds a key pattern from the same four event fields and asks the data access layer for matching
 * keys. When keys are found, it emits the work request from getWr ahead of the deletes. getWr
 * accepts only two record type names and throws InvalidWorkrequestStringException for any other.
 */
namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Collections;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Xml;
  using System.Xml.XPath;
  using System.Xml.Xsl;
  using static DataProcessor;
  using SELREFEN.I2.FS.DataProcessors;
  using Microsoft.FSharp.Core;
  using System.Runtime.CompilerServices;
  using System.Collections;
  using System.Runtime.Serialization;

  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class BECommon {
    /// <summary>
    /// F# function object that adds one (name, value) pair to the XsltArgumentList it was built
    /// with; makeXsltArgumentList calls it once per list element.
    /// </summary>
    internal class AddXsltParam<TValue> : FSharpFunc<Tuple<string, TValue>, Unit>
    {
      public XsltArgumentList args;

      internal AddXsltParam(XsltArgumentList args) {
        this.args = args;
      }

      public override Unit Invoke(Tuple<string, TValue> tupledArg) {
        string name = tupledArg.Item1;
        TValue value = tupledArg.Item2;
        // Parameters are registered with an empty namespace URI, so a stylesheet refers to them by
        // bare name; XsltArgumentList.AddParam throws if the same name is added twice to one list.
        this.args.AddParam(name, "", (object) value);
        return null;
      }
    }

    /// <summary>
    /// Pairs are added in list order into a new XsltArgumentList; an empty list yields an argument
    /// list with no parameters.
    /// </summary>
    internal static XsltArgumentList makeXsltArgumentList<TValue>(FSharpList<Tuple<string, TValue>> pars) {
      XsltArgumentList xsltArgumentList = new XsltArgumentList();
      ListModule.Iterate<Tuple<string, TValue>>(new BECommon.AddXsltParam<TValue>(xsltArgumentList), pars);
      return xsltArgumentList;
    }

    /// <summary>
    /// Carries no message or data of its own: every equality overload treats any two instances of
    /// this type as equal, and both hash overloads return 0.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Exception)]
    [Serializable]
    public class InvalidWorkrequestStringException : Exception, IStructuralEquatable {

      public InvalidWorkrequestStringException() {
      }

      protected InvalidWorkrequestStringException(SerializationInfo info, StreamingContext context) : base(info, context) {
      }

      public int GetHashCode(IEqualityComparer comp) {
        return 0;
      }

      public override int GetHashCode() {
        return 0;
      }

      public bool Equals(object obj, IEqualityComparer comp) {
        return obj is InvalidWorkrequestStringException;
      }

      public bool Equals(Exception obj) {
        return obj is InvalidWorkrequestStringException;
      }

      /// <summary>
      /// Non-Exception arguments, including null, compare unequal; any Exception argument goes to
      /// the typed overload, which checks only the runtime type.
      /// </summary>
      public override bool Equals(object obj) {
        Exception exception = obj as Exception;
        if (exception != null)
          return this.Equals(exception);
        return false;
      }
    }

    [Serializable]
    internal partial class MakeDelete : FSharpFunc<string, DataProcessor.Action>
    {
      /// <summary>
      /// Record type captured when the closure is created.
      /// </summary>
      public string recordType;

      internal MakeDelete(string recordType) {
        this.recordType = recordType;
      }
    }
     
    /// <summary>
    /// Maps a record type name to the work request that must precede its deletes: "DerivedBECrawl"
    /// gives "bulletinJob" and "DerivedBEHeadline" gives "headlineJob"; the comparison is ordinal
    /// and case-sensitive.
    /// </summary>
    internal static DataProcessor.Action getWr(string recordType) {
      if (string.Equals(recordType, "DerivedBECrawl"))
        return DataProcessor.Action.NewWorkRequest("bulletinJob");
      if (string.Equals(recordType, "DerivedBEHeadline"))
        return DataProcessor.Action.NewWorkRequest("headlineJob");
      throw new BECommon.InvalidWorkrequestStringException();
    }

    /// <summary>
    /// Each of eOfficeId, ePhenom, eSgnfcnc and eETN must exist under bEvent, since the InnerText
    /// of a missing node throws a NullReferenceException.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    internal static XsltArgumentList getXslArgs(XmlNode bEvent, XmlDocument doc, string bLocCd, int idx, string headlineType) {
      string innerText1 = bEvent.SelectSingleNode("eOfficeId").InnerText;
      string innerText2 = bEvent.SelectSingleNode("ePhenom").InnerText;
      string innerText3 = bEvent.SelectSingleNode("eSgnfcnc").InnerText;
      string innerText4 = bEvent.SelectSingleNode("eETN").InnerText;
      // The union path finds bLang under either a BERecord or a DerivedBERecord root; when neither
      // exists the language defaults to "ENG".
      XmlNode xmlNode = doc.SelectSingleNode("BERecord/BEData/bLang | DerivedBERecord/BEData/bLang");
      string innerText5;
      if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<XmlNode>(xmlNode, (XmlNode) null))
        innerText5 = "ENG";
      else
        innerText5 = xmlNode.InnerText;
      string innerText6 = innerText5;
      // The logged key joins bLocCd, office, significance, ETN and language, leaving out ePhenom,
      // followed by the headline type.
      JobCommon.logInfo<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, Unit>>>>>>>((PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, Unit>>>>>>, Unit, String, Unit, Tuple<string, string, string, string, string, string>>) new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, Unit>>>>>>, Unit, string, Unit, Tuple<string, string, string, string, string, string>>("StoreDerivedBEHeadline with key: %A_%s_%s_%s_%s and type %s")).Invoke(bLocCd).Invoke(innerText1).Invoke(innerText3).Invoke(innerText4).Invoke(innerText6).Invoke(headlineType);
      Tuple<string, string> data1 = new Tuple<string, string>("eOfficeId", innerText1);
      Tuple<string, string> data2 = new Tuple<string, string>("ePhenom", innerText2);
      Tuple<string, string> data3 = new Tuple<string, string>("eSgnfcnc", innerText3);
      Tuple<string, string> data4 = new Tuple<string, string>("eETN", innerText4);
      // The stylesheet receives a 1-based index, so idx 0 is passed as "1".
      int num = idx + 1;
      Tuple<string, string> data5 = new Tuple<string, string>("bLocCd", bLocCd);
      Tuple<string, string> data6 = new Tuple<string, string>("eventIndex", ((object) num)?.ToString());
      Tuple<string, string> data7 = new Tuple<string, string>("bLang", innerText6);
      Tuple<string, string> data8 = new Tuple<string, string>("type", headlineType);
      // The eight parameters are added in this order, all as strings.
      return BECommon.makeXsltArgumentList<string>(FSharpList<Tuple<string, string>>.Cons(data1, FSharpList<Tuple<string, string>>.Cons(data2, FSharpList<Tuple<string, string>>.Cons(data3, FSharpList<Tuple<string, string>>.Cons(data4, FSharpList<Tuple<string, string>>.Cons(data5, FSharpList<Tuple<string, string>>.Cons(data6, FSharpList<Tuple<string, string>>.Cons(data7, FSharpList<Tuple<string, string>>.Cons(data8, FSharpList<Tuple<string, string>>.Empty)))))))));
    }

    [Serializable]
    internal partial class MapDeletes : FSharpFunc<IEnumerable<string>, IEnumerable<DataProcessor.Action>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, DataProcessor.Action> mapping;

      internal MapDeletes(FSharpFunc<string, DataProcessor.Action> mapping) {
        this.mapping = mapping;
      }
    }

    [Serializable]
    internal partial class GenEventDeletes : FSharpFunc<XmlNode, FSharpList<DataProcessor.Action>>
    {
      /// <summary>
      /// Context whose data access layer is queried for keys, and the record type whose keys are
      /// searched.
      /// </summary>
      public ProcessingContext ctx;
      public string recordName;

      internal GenEventDeletes(ProcessingContext ctx, string recordName) {
        this.ctx = ctx;
        this.recordName = recordName;
      }
    }

    /// <summary>
    /// Returns the work request followed by the deletes for every stored key of recordName that
    /// matches the event, or an empty list when nothing matches.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    internal static FSharpList<DataProcessor.Action> genDeletes(ProcessingContext ctx, string recordName, XmlNode bEvent) {
      string innerText1 = bEvent.SelectSingleNode("eOfficeId").InnerText;
      string innerText2 = bEvent.SelectSingleNode("ePhenom").InnerText;
      string innerText3 = bEvent.SelectSingleNode("eSgnfcnc").InnerText;
      string innerText4 = bEvent.SelectSingleNode("eETN").InnerText;
      // For eOfficeId "A", ePhenom "B", eSgnfcnc "C" and eETN "1", the pattern is ".*A_B_C_1", so
      // any key prefix is allowed before the four joined fields.
      string pattern = ".*" + innerText1 + "_" + innerText2 + "_" + innerText3 + "_" + innerText4;
      List<string> dataKeysList = ctx.dataAccessLayer.GetDataKeysList(recordName, pattern);
      // getWr is called only when keys exist, so an unsupported recordName throws only in that
      // case; with no matches the result is empty for any record name.
      if (!SeqModule.IsEmpty<string>((IEnumerable<string>) dataKeysList))
        return FSharpList<DataProcessor.Action>.Cons(BECommon.getWr(recordName), SeqModule.ToList<DataProcessor.Action>(BECommon.getDeletes(recordName).Invoke((IEnumerable<string>) dataKeysList)));
      return FSharpList<DataProcessor.Action>.Empty;
    }

    [Serializable]
    internal partial class ConcatDeletes : FSharpFunc<IEnumerable<FSharpList<DataProcessor.Action>>, IEnumerable<DataProcessor.Action>>
    {
      internal ConcatDeletes() {
      }
    }

    /// <summary>
    /// True only when the root element is named "BERecord" and its BEHdr/bEvent/eOfficeId text
    /// equals "KWNS" exactly; any other root name gives false without reading the event.
    /// </summary>
    internal static bool issuedByNationalOffice(XmlElement record) {
      string name = record.Name;
      if (string.Equals(name, "BERecord")) {
        string innerText = record.SelectSingleNode("BEHdr/bEvent/eOfficeId").InnerText;
        return string.Equals(innerText, "KWNS");
      }
      return false;
    }
  }
}
