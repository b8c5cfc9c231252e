/*
 * Turns a BERecord element into at most one derived-record action. Other element names give
 * nothing, and so does any record that BECommon.issuedByNationalOffice flags.
 */
using System;
using System.Xml;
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
  public static partial class BE {
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpList<DataProcessor.Action> processDerivedBERecord<a>(a ctx, XmlElement record) {
      if (string.Equals(record.Name, "BERecord")) {
        // Flagged records return an empty list, so no derived record is added for them.
        if (BECommon.issuedByNationalOffice(record)) {
          return FSharpList<DataProcessor.Action>.Empty;
        }
        return new FSharpList<DataProcessor.Action>(BE.makeDerivedRecord(record), FSharpList<DataProcessor.Action>.Empty);
      }
      return FSharpList<DataProcessor.Action>.Empty;
    }    
  }
}
