using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.TrafficIncident;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class TN {
    /// <summary>
    /// The incidents of the record (DerivedTNRecord each, by the style sheet) that the traffic
    /// configuration ranks highest replace the ones stored before.
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(XslCompiledTransform trafficIncidentsXsl, XsltArgumentList xslArgs, a ctx, XmlElement record) where a : DataProcessor.ProcessingContext {
      XmlDocument incidents = TrafficIncidentProcessor.GetPrioritizedIncidents(SETools.TranslateXmlDocument(DataProcessor.recordDocument(record), trafficIncidentsXsl, xslArgs));
      var deletes = ctx.dataAccessLayer.GetDataKeysList("DerivedTNRecord").Select(key => DataProcessor.Action.NewDelete("DerivedTNRecord", key));
      var adds = incidents.DocumentElement.SelectNodes("DerivedTNRecord").Cast<XmlElement>().Select(incident => DataProcessor.Action.NewAdd("DerivedTNRecord", incident));
      return SeqModule.ToList(deletes.Concat(adds));
    }
  }
}
