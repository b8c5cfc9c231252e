/*
 * Holds ApplyXsl, an F# function object from an XmlElement to a DataProcessor.Action that is
 * created without arguments and holds no fields.
 */
namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Core;
  using System;
  using System.Xml;
  using System.Xml.Schema;

  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class Xsl {

    [Serializable]
    internal partial class ApplyXsl : FSharpFunc<XmlElement, DataProcessor.Action>
    {
      internal ApplyXsl() {
      }
    }
  }
}
