/*
 * Derives one SunAlmanac record from a DailyForecast record and stores it under the forecast's
 * key.
 */
using System;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util.DataAccess;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class SunAlmanac {
    /// <summary>
    /// The SunAlmanac of the daily forecast's location: the sun and moon times of each forecast
    /// day (AlmanacData date="yyyyMMdd").
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(a ctx, XmlElement record) {
      Tuple<XmlDocument, XmlNode> tuple = XmlProcessor.createDocument("SunAlmanac");
      // The key comes from the DailyForecast descriptor, so the almanac shares the forecast's key.
      XmlProcessor.appendTextElement(tuple.Item2, "key", DataAccessLayer.GetKey(record, (DataRecordDescriptor)DataDescriptor.CreateFromDataType("DailyForecast")));
      foreach (XmlNode forecast in record.SelectNodes("forecasts/forecast")) {
        string date = DataProcessor.getDateTimeStr(forecast, "fcst_valid_local", "yyyyMMdd");
        // A forecast without fcst_valid_local gives "" and is skipped. The date is the local day,
        // so an evening time at a negative offset stays on its day even when UTC has moved to the
        // next.
        if (string.Equals(date, "")) { continue; }
        XmlNode almanacData = XmlProcessor.appendElement(tuple.Item2, "AlmanacData");
        XmlProcessor.appendAttribute(almanacData, "date", date);
        foreach (string name in new[] { "sunrise", "sunset", "moonrise", "moonset" }) {
          XmlProcessor.copyNode(almanacData, name, forecast, name);
        }
      }
      // There is exactly one add, even when no forecast has a date; the record then holds only its
      // key.
      return FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd("SunAlmanac", (XmlElement)tuple.Item2), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
