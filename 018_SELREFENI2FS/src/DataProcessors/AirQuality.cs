using System;
using System.Globalization;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace SELREFEN.I2.FS.DataProcessors {
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class AirQuality {
    /// <summary>
    /// The highest index of each air quality category (the US air quality index bands).
    /// </summary>
    static readonly int[] categoryLimits = { 50, 100, 150, 200, 300, int.MaxValue };

    static readonly string[] categoryNames = { "Good", "Moderate", "Unhealthy for Sensitive Groups", "Unhealthy", "Very Unhealthy", "Hazardous" };

    /// <summary>
    /// The record with the category (1 to 6 and its name) of its airQualityIndex.
    /// </summary>
    public static FSharpList<DataProcessor.Action> processRecord<a>(a ctx, XmlElement record) {
      XmlElement airQuality = DataProcessor.recordDocument(record).DocumentElement;
      int index = int.Parse(airQuality.SelectSingleNode("airQualityIndex").InnerText, CultureInfo.InvariantCulture);
      int category = Array.FindIndex(categoryLimits, limit => index <= limit);
      XmlProcessor.appendTextElement(airQuality, "airQualityCategoryIndex", (category + 1).ToString(CultureInfo.InvariantCulture));
      XmlProcessor.appendTextElement(airQuality, "airQualityCategory", categoryNames[category]);
      return FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd(airQuality.Name, airQuality), FSharpList<DataProcessor.Action>.Empty);
    }
  }
}
