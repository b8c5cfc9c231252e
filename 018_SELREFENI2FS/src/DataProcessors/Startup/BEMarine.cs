/*
 * Turns marine bulletin narrative lines into indexed daypart groups and builds Add actions for
 * derived marine records. Startup.BEMarine creates the shared regex and the line-folding function
 * once in its static constructor, and the BEMarine module reads them through r and
 * insertDaypartMarkers. formatDayparts takes the bLn lines of a narrative node, folds them into
 * one string marked with [Daypart] and [Text], splits that string back into (daypart, text) pairs
 * through selectValidDayparts, and appends one Group per pair to a new bNarrTxt element.
 * makeMarineAdds wraps a narrative node, the event's expiry time and the record's headline into
 * one DerivedBEMarine Add action per location node.
 */
namespace SELREFEN.I2.FS.DataProcessors.Startup {
  using Microsoft.FSharp.Core;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Text.RegularExpressions;

  internal static class BEMarine
  {
    /// <summary>
    /// Optional prefix of one dot, letters or spaces matched lazily, then three dots; the rest of
    /// the line is Text. ".TONIGHT...WINDS N 10 KT" gives Daypart "TONIGHT" and Text "WINDS N 10
    /// KT", and a line without the prefix is all Text.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Regex daypartRegex;

    /// <summary>
    /// Shared folder over narrative lines that produces the single marked string read by
    /// formatDayparts.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IEnumerable<string>, string> insertDaypartMarkers;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int init;

    /// <summary>
    /// Runs once before first use, so every caller of r and insertDaypartMarkers shares the same
    /// compiled regex and function instance.
    /// </summary>
    static BEMarine()
    {
      daypartRegex = new Regex("^(\\.(?<Daypart>[a-zA-Z ]+?)\\.{3})?(?<Text>.*)", RegexOptions.Compiled);
      FSharpFunc<string, FSharpFunc<string, string>> folder = new global::SELREFEN.I2.FS.DataProcessors.BEMarine.DaypartMarkerFolder();
      insertDaypartMarkers = new global::SELREFEN.I2.FS.DataProcessors.BEMarine.FoldLines(folder);
    }
  }
}
namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Collections;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Xsl;
  using static DataProcessor;
  using System.Xml.XPath;
  using SELREFEN.I2.FS.DataProcessors;
  using Microsoft.FSharp.Core;
  using System.Runtime.CompilerServices;

  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class BEMarine
  {
    /// <summary>
    /// Fold step that appends each line to the accumulator with no separator between lines.
    /// </summary>
    [Serializable]
    internal class DaypartMarkerFolder : OptimizedClosures.FSharpFunc<string, string, string>
    {
      internal DaypartMarkerFolder()
      {
      }

      public override string Invoke(string acc, string line)
      {
        Tuple<string, string> lineParts = BEMarine.getLineParts(line);
        // A line without a daypart is appended unchanged, so its text runs on directly after the
        // previous group's text.
        if (string.Equals(lineParts.Item1, ""))
          return acc + line;
        string text = lineParts.Item2;
        string daypart = lineParts.Item1;
        // For acc "" and parts ("TONIGHT", "WINDS N") this returns "[Daypart]TONIGHT[Text]WINDS
        // N".
        return acc + "[Daypart]" + daypart + "[Text]" + text;
      }
    }
    
    /// <summary>
    /// Exposes the regex created in the Startup class instead of building another one.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static Regex r
    {
      get
      {
        return Startup.BEMarine.daypartRegex;
      }
    }

    /// <summary>
    /// Folds a sequence of lines through the stored folder starting from an empty string; no lines
    /// give "".
    /// </summary>
    [Serializable]
    internal class FoldLines : FSharpFunc<IEnumerable<string>, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> folder;

      internal FoldLines(FSharpFunc<string, FSharpFunc<string, string>> folder)
      {
        this.folder = folder;
      }

      public override string Invoke(IEnumerable<string> source)
      {
        return SeqModule.Fold<string, string>(this.folder, "", source);
      }
    }
    
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static FSharpFunc<IEnumerable<string>, string> insertDaypartMarkers
    {
      get
      {
        return Startup.BEMarine.insertDaypartMarkers;
      }
    }

    /// <summary>
    /// Splits the marked string into (daypart, text) pairs: "x[Daypart]TONIGHT[Text]WINDS
    /// N[Daypart]SAT[Text]" splits into "x", "TONIGHT[Text]WINDS N" and "SAT[Text]", and only
    /// ("TONIGHT", "WINDS N") survives, since "x" and "SAT" each split into a single part.
    /// </summary>
    internal static IEnumerable<Tuple<string, string>> selectValidDayparts(string text)
    {
      return SeqModule.Filter<Tuple<string, string>>(new BEMarine.IsValidDaypart(), SeqModule.Map<string[], Tuple<string, string>>(new BEMarine.ToDaypartTuple(), SeqModule.Filter<string[]>(new BEMarine.HasTwoParts(), SeqModule.Map<string, string[]>(new BEMarine.SplitDaypartText(), SeqModule.OfArray<string>(text.Split(new string[] { "[Daypart]" }, StringSplitOptions.RemoveEmptyEntries))))));
    }

    [Serializable]
    internal class IsValidDaypart : FSharpFunc<Tuple<string, string>, bool>
    {
      internal IsValidDaypart()
      {
      }

      public override bool Invoke(Tuple<string, string> tupledArg)
      {
        string daypart = tupledArg.Item1;
        string text = tupledArg.Item2;
        // A pair is kept only when both the daypart and the text are non-empty.
        if (!string.Equals(daypart, ""))
          return !string.Equals(text, "");
        return false;
      }
    }

    [Serializable]
    internal class ToDaypartTuple : FSharpFunc<string[], Tuple<string, string>>
    {
      internal ToDaypartTuple()
      {
      }

      /// <summary>
      /// Indexing at 1 relies on HasTwoParts having filtered the arrays first; a shorter array
      /// would throw here.
      /// </summary>
      public override Tuple<string, string> Invoke(string[] twoPartArr)
      {
        return new Tuple<string, string>(twoPartArr[0], twoPartArr[1]);
      }
    }

    [Serializable]
    internal class HasTwoParts : FSharpFunc<string[], bool>
    {
      internal HasTwoParts()
      {
      }

      public override bool Invoke(string[] splitStrArr)
      {
        // Text containing a further "[Text]" marker splits into three or more parts and drops the
        // whole group.
        return splitStrArr.Length == 2;
      }
    }

    [Serializable]
    internal class SplitDaypartText : FSharpFunc<string, string[]>
    {
      internal SplitDaypartText()
      {
      }

      public override string[] Invoke(string fullString)
      {
        // Empty pieces are removed, so "SAT[Text]" yields one part rather than an empty text part.
        return fullString.Split(new string[] { "[Text]" }, StringSplitOptions.RemoveEmptyEntries);
      }
    }

    /// <summary>
    /// Splits on literal "..." and joins the phrases with ", ", lowercasing the first letter of
    /// each phrase after the first: "WINDS N 10 KT...SEAS 2 FT" gives "WINDS N 10 KT, sEAS 2 FT".
    /// </summary>
    internal static string formatWithLowerCase(string text)
    {
      return ArrayModule.Fold<string, string>(new BEMarine.LowerCaseFolder(), "", Regex.Split(text, "\\.\\.\\."));
    }

    [Serializable]
    internal class LowerCaseFolder : OptimizedClosures.FSharpFunc<string, string, string>
    {
      internal LowerCaseFolder()
      {
      }

      public override string Invoke(string acc, string tp)
      {
        // While the accumulator is still empty, the phrase is taken unchanged, so leading empty
        // phrases let the first non-empty phrase keep its case.
        if (string.Equals(acc, ""))
          return tp;
        // An empty phrase, which happens with text like "A......B" or text ending in "...", is
        // skipped.
        if (string.Equals(tp, ""))
          return acc;
        string prefix = acc + ", ";
        char first = char.ToLower(tp[0]);
        return prefix + first.ToString() + tp.Substring(1);
      }
    }

    /// <summary>
    /// Builds one DerivedBEMarine Add action for a given location node, using the document,
    /// language, event, record and narrative node it captured.
    /// </summary>
    internal class MakeMarineAdd<TRecord, TNarrTxt> : FSharpFunc<XmlNode, DataProcessor.Action> where TRecord: XmlNode where TNarrTxt: XmlNode
    {
      public XmlDocument doc;
      public string lang;
      public XmlNode eventNode;
      public TRecord @record;
      public TNarrTxt newNarrTxtNode;

      internal MakeMarineAdd(XmlDocument doc, string lang, XmlNode eventNode, TRecord @record, TNarrTxt newNarrTxtNode)
      {
        this.doc = doc;
        this.lang = lang;
        this.eventNode = eventNode;
        this.@record = @record;
        this.newNarrTxtNode = newNarrTxtNode;
      }

      public override DataProcessor.Action Invoke(XmlNode bLocCd)
      {
        XmlElement derivedNode = this.doc.CreateElement("DerivedBEMarine");
        // The key joins the location code text and the language, for example "X1_ENG" for location
        // "X1" and language "ENG".
        XmlProcessor.appendAttribute(derivedNode, "derivedKey", bLocCd.InnerText + "_" + this.lang);
        XmlElement expTimeNode = this.doc.CreateElement("eExpTmUTC");
        // The expiry time is copied as text from the event's eExpTmUTC child, which must exist.
        XmlNode appended = expTimeNode.AppendChild(this.doc.CreateTextNode(this.eventNode.SelectSingleNode("eExpTmUTC").InnerText));
        appended = derivedNode.AppendChild(expTimeNode);
        // ImportNode makes a deep copy owned by doc, so the headline can come from a record in
        // another document without being moved out of it.
        appended = derivedNode.AppendChild(this.doc.ImportNode(this.@record.SelectSingleNode("BEData/bHdln"), true));
        // Each action gets its own deep clone, because a node can have only one parent and
        // appending the shared narrative node would move it between derived elements.
        appended = derivedNode.AppendChild(this.newNarrTxtNode.Clone());
        return DataProcessor.Action.NewAdd("DerivedBEMarine", derivedNode);
      }
    }

    [Serializable]
    internal class MapMarineAdds : FSharpFunc<IEnumerable<XmlNode>, IEnumerable<DataProcessor.Action>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<XmlNode, DataProcessor.Action> mapping;

      internal MapMarineAdds(FSharpFunc<XmlNode, DataProcessor.Action> mapping)
      {
        this.mapping = mapping;
      }

      /// <summary>
      /// Seq.map is lazy, so a new derived element is created each time the resulting sequence is
      /// enumerated.
      /// </summary>
      public override IEnumerable<DataProcessor.Action> Invoke(IEnumerable<XmlNode> source)
      {
        return SeqModule.Map<XmlNode, DataProcessor.Action>(this.mapping, source);
      }
    }

    /// <summary>
    /// Builds a Group element with an index attribute, a Daypart child and a Text child holding the
    /// comma-joined form of txt, and appends it as the last child of newNarrTxtNode.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    internal static void addDaypartTextGroupNode<TIndex>(XmlDocument doc, TIndex idx, string daypart, string txt, XmlNode newNarrTxtNode)
    {
      XmlElement xmlElement = doc.CreateElement("Group");
      XmlProcessor.appendAttribute(xmlElement, "index", idx.ToString());
      XmlNode newChild1 = XmlProcessor.appendTextElement(xmlElement, "Daypart", daypart);
      string newInnerText = BEMarine.formatWithLowerCase(txt);
      XmlNode newChild2 = XmlProcessor.appendTextElement(xmlElement, "Text", newInnerText);
      newChild1 = xmlElement.AppendChild(newChild2);
      // Groups are appended in call order, so document order matches the index values.
      newChild1 = newNarrTxtNode.AppendChild(xmlElement);
    }

    internal class AddDaypartGroup : OptimizedClosures.FSharpFunc<int, Tuple<string, string>, Unit>
    {
      public XmlDocument doc;
      public XmlElement newNarrTxtNode;

      internal AddDaypartGroup(XmlDocument doc, XmlElement newNarrTxtNode)
      {
        this.doc = doc;
        this.newNarrTxtNode = newNarrTxtNode;
      }

      /// <summary>
      /// Adapter for Seq.iteriIndexed: receives the 0-based position and the (daypart, text) pair,
      /// so the first valid daypart gets index "0".
      /// </summary>
      public override Unit Invoke(int idx, Tuple<string, string> tupledArg)
      {
        string daypart = tupledArg.Item1;
        string text = tupledArg.Item2;
        BEMarine.addDaypartTextGroupNode<int>(this.doc, idx, daypart, text, this.newNarrTxtNode);
        return null;
      }
    }

    [Serializable]
    internal class GetInnerText : FSharpFunc<XmlNode, string>
    {
      internal GetInnerText()
      {
      }

      public override string Invoke(XmlNode n)
      {
        return n.InnerText;
      }
    }

    /// <summary>
    /// Returns a new bNarrTxt element owned by doc but not attached to it; with no bLn lines or no
    /// valid dayparts it has no children.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static XmlElement formatDayparts<TNode>(XmlDocument doc, TNode narrTxtNode) where TNode: XmlNode
    {
      XmlElement xmlElement = doc.CreateElement("bNarrTxt");
      BEMarine.AddDaypartGroup addGroup = new BEMarine.AddDaypartGroup(doc, xmlElement);
      FSharpFunc<IEnumerable<string>, string> fSharpFunc = BEMarine.insertDaypartMarkers;
      BEMarine.GetInnerText getInnerText = new BEMarine.GetInnerText();
      XmlNodeList xmlNodeList = ((XmlNode) (object) narrTxtNode).SelectNodes("bLn");
      // bLn inner texts are folded into one marked string, split back into valid (daypart, text)
      // pairs, and each pair is added as a Group with its position.
      SeqModule.IterateIndexed<Tuple<string, string>>((FSharpFunc<int, FSharpFunc<Tuple<string, string>, Unit>>) addGroup, BEMarine.selectValidDayparts(fSharpFunc.Invoke((IEnumerable<string>) SeqModule.Map<XmlNode, string>((FSharpFunc<XmlNode, string>) getInnerText, SeqModule.Cast<XmlNode>((IEnumerable) (object) xmlNodeList)))));
      return xmlElement;
    }

    /// <summary>
    /// The returned function maps location nodes to Add actions; all actions share the same event,
    /// record and language, and each gets its own copy of newNarrTxtNode.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    internal static FSharpFunc<IEnumerable<XmlNode>, IEnumerable<DataProcessor.Action>> makeMarineAdds<TRecord, TNarrTxt>(XmlDocument doc, string lang, XmlNode eventNode, TRecord @record, TNarrTxt newNarrTxtNode) where TRecord: XmlNode where TNarrTxt: XmlNode
    {
      FSharpFunc<XmlNode, DataProcessor.Action> mapping = (FSharpFunc<XmlNode, DataProcessor.Action>) new BEMarine.MakeMarineAdd<TRecord, TNarrTxt>(doc, lang, eventNode, @record, newNarrTxtNode);
      return (FSharpFunc<IEnumerable<XmlNode>, IEnumerable<DataProcessor.Action>>) new BEMarine.MapMarineAdds(mapping);
    }

    internal partial class MakeDerivedMarineActions : FSharpFunc<XmlNode, IEnumerable<DataProcessor.Action>>
    {
      public XmlElement @record;
      public XmlNode eventNode;
      public string lang;
      public XmlDocument doc;

      internal MakeDerivedMarineActions(XmlElement @record, XmlNode eventNode, string lang, XmlDocument doc)
      {
        this.@record = @record;
        this.eventNode = eventNode;
        this.lang = lang;
        this.doc = doc;
      }
    }
  }
}
