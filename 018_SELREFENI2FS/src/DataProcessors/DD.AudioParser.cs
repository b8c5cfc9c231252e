using System;
using System.Xml;
using SELREFEN.SE.Audio;
using SELREFEN.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  public static partial class DD {
    /// <summary>
    /// A copy of the record in a document of its own.
    /// </summary>
    internal static Tuple<XmlDocument, XmlNode> createDDDocument(XmlElement record) {
      XmlDocument doc = DataProcessor.recordDocument(record);
      return new Tuple<XmlDocument, XmlNode>(doc, doc.DocumentElement);
    }

    /// <summary>
    /// The vocal code of the day part (its vocalCd) and a parser that writes into a new vocalSeq
    /// of it.
    /// </summary>
    internal static Tuple<string, AudioCodeParser> getAudioParser(XmlDocument doc, XmlElement ddData) {
      string vocalCode = XmlUtil.GetNodeValue(ddData.SelectSingleNode("vocalCd"));
      XmlNode vocalSeq = XmlProcessor.appendElement(ddData, "vocalSeq");
      return new Tuple<string, AudioCodeParser>(vocalCode ?? "", new AudioCodeParser(doc, vocalSeq));
    }
  }
}
