/*
 * Derives marine forecasts. processBEMarine runs MakeDerivedMarineActions over each
 * BEData/bNarrTxt of a local BERecord, and those actions make one add for each bLocCd.
 * getLineParts splits a line with the regex r.
 */
namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Core;
  using System.Collections.Generic;
  using System.Xml;

  public static partial class BEMarine
  {
    internal partial class MakeDerivedMarineActions
    {
      /// <summary>
      /// The narrative split into its dayparts, one DerivedBEMarine for each location of the
      /// bulletin; a narrative without daypart markers is no marine forecast and gives none.
      /// </summary>
      public override IEnumerable<DataProcessor.Action> Invoke(XmlNode narrTxtNode)
      {
        XmlElement newNarrTxtNode = BEMarine.formatDayparts(this.doc, narrTxtNode);
        if (!newNarrTxtNode.HasChildNodes)
          return SeqModule.Empty<DataProcessor.Action>();
        return BEMarine.makeMarineAdds(this.doc, this.lang, this.eventNode, this.@record, newNarrTxtNode).Invoke(SeqModule.Cast<XmlNode>(this.@record.SelectNodes("BEHdr/bLocations/bLocCd")));
      }
    }

    internal static System.Tuple<string, string> getLineParts(string line)
    {
      System.Text.RegularExpressions.Match match = BEMarine.r.Match(line);
      // When the line does not match, both group values are empty strings.
      return new System.Tuple<string, string>(match.Groups["Daypart"].Value, match.Groups["Text"].Value);
    }

    internal static FSharpList<DataProcessor.Action> processBEMarine<a>(a ctx, XmlElement record)
    {
      if (!string.Equals(record.Name, "BERecord") || BECommon.issuedByNationalOffice(record))
        return FSharpList<DataProcessor.Action>.Empty;
      XmlNode langNode = record.SelectSingleNode("BEData/bLang");
      // A bulletin without BEData/bLang is taken as English.
      string lang = langNode == null ? "ENG" : langNode.InnerText;
      // Only the first BEHdr/bEvent serves every narrative, and a new empty document is passed on
      // as doc.
      BEMarine.MakeDerivedMarineActions makeActions = new BEMarine.MakeDerivedMarineActions(record, record.SelectSingleNode("BEHdr/bEvent"), lang, new XmlDocument());
      // Collect joins the narratives' actions in document order, and ToList evaluates them now.
      return SeqModule.ToList(SeqModule.Collect<XmlNode, IEnumerable<DataProcessor.Action>, DataProcessor.Action>(makeActions, SeqModule.Cast<XmlNode>(record.SelectNodes("BEData/bNarrTxt"))));
    }
  }
}
