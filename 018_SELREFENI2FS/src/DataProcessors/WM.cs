/*
 * Gives each WM record as a single add under its own element name.
 */
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class WM {
    /// <summary>
    /// The record, showing when it was processed (WMHdr/procTm).
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(a ctx, XmlElement record) {
      // The stamped copy is stored; the record passed in stays unchanged, and a procTm it already
      // has is kept.
      return FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd(record.Name, DataProcessor.stampProcTm(record, "WMHdr")), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
