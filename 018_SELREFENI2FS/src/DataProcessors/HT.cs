using System.Xml;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class HT {
    /// <summary>
    /// Works by side effect: the storm of the record (Data/DerivedHTRecord, by the style sheet)
    /// joins the stored storms through the hurricane tracker, which stores them itself.
    /// </summary>
    public static FSharpList<b> processRecord<a, b>(XslCompiledTransform htRecordXsl, XsltArgumentList xslArgs, a ctx, XmlElement record) {
      HurricaneTrackerProcessor.ProcessHTRecord(SETools.TranslateXmlDocument(DataProcessor.recordDocument(record), htRecordXsl, xslArgs));
      return FSharpList<b>.Empty;
    }
  }
}
