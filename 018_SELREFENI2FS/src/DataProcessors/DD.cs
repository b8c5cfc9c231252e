/*
 * Builds a DD document from a record and attaches audio sequences to each DDData element in it,
 * returning one Add action for the document's root.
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
  public static partial class DD {
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpList<DataProcessor.Action> processRecord<a>(IEnumerable aicNodes, a ctx, XmlElement record) {
        Tuple<XmlDocument, XmlNode> tuple = DD.createDDDocument(record);
        XmlNode item = tuple.Item2;
        XmlDocument item2 = tuple.Item1;
        // For every DDData node, getAudioParser supplies the vocal code and a parser. The aicNodes
        // sequences are added first, then the sequence derived from the vocal code.
        Converter<XmlElement, Unit> _arg1 = (XmlElement ddData) => {
          Tuple<string, AudioCodeParser> parserTuple = DD.getAudioParser(item2, ddData);
          string vocalCode = parserTuple.Item1;
          AudioCodeParser audioParser = parserTuple.Item2;
          DataProcessor.addSimpleAudioSeq(audioParser, aicNodes);
          audioParser.CreateAudioSeqFromVocalCode(vocalCode);
          return null;
        };
        FSharpFunc<XmlElement, Unit> _arg2 = FuncConvert.ToFSharpFunc<XmlElement, Unit>(_arg1);
        SeqModule.Iterate<XmlElement>(_arg2, SeqModule.Cast<XmlElement>(item.SelectNodes("DDData")));
        // The root node is cast to XmlElement, and its name serves as the record type of the Add
        // action.
        return new FSharpList<DataProcessor.Action>(DataProcessor.Action.NewAdd(item.Name, (XmlElement)item), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
