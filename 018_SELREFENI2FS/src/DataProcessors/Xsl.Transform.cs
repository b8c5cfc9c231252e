namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Core;
  using SELREFEN.SE.Util;
  using System.Xml;
  using System.Xml.XPath;
  using System.Xml.Xsl;

  public static partial class Xsl {

    internal partial class ApplyXsl {
      /// <summary>
      /// Each element the style sheet writes is a record of the type its name gives.
      /// </summary>
      public override DataProcessor.Action Invoke(XmlElement record) {
        return DataProcessor.Action.NewAdd(record.Name, record);
      }
    }

    public static XslCompiledTransform getTransform(string file) {
      XslCompiledTransform xsl = new XslCompiledTransform();
      xsl.Load(file);
      return xsl;
    }

    /// <summary>
    /// Runs the style sheet over the record alone (in a document of its own) and adds every
    /// element under the root of what it writes.
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(XslCompiledTransform xsl, XsltArgumentList args, a ctx, IXPathNavigable record) {
      XmlDocument output = SETools.TranslateXmlDocument(DataProcessor.recordDocument((XmlNode) record), xsl, args);
      return SeqModule.ToList(SeqModule.Map(new ApplyXsl(), SeqModule.Cast<XmlElement>(output.DocumentElement.SelectNodes("*"))));
    }
  }
}
