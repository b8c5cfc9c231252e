using System.Collections;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.SE.Audio;
using SELREFEN.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class MO {
    /// <summary>
    /// The record, showing when it was processed (MOHdr/procTm), with the vocal sequence of each
    /// MOData: the intro clips, then the clips of its vocal code (vocalCd).
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(IEnumerable aicNodes, a ctx, XmlElement record) {
      XmlElement moRecord = DataProcessor.stampProcTm(record, "MOHdr");
      foreach (XmlNode moData in moRecord.SelectNodes("MOData")) {
        AudioCodeParser audioParser = new AudioCodeParser(moRecord.OwnerDocument, XmlProcessor.appendElement(moData, "vocalSeq"));
        DataProcessor.addSimpleAudioSeq(audioParser, aicNodes);
        audioParser.CreateAudioSeqFromVocalCode(XmlUtil.GetNodeValue(moData.SelectSingleNode("vocalCd")));
      }
      return FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd(moRecord.Name, moRecord), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
