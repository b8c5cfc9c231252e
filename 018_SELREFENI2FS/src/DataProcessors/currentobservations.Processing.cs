/*
 * Turns one current-observations record into the actions to apply. The first action is always the
 * record's vocal sequence, built with the audio intro config's intro nodes. When setup finds the
 * record's location data, an Add of that day's DerivedActualsRecord follows. That record is built
 * when setup holds none, and is otherwise widened by updateActuals.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace SELREFEN.I2.FS.DataProcessors {
    public static partial class CurrentObservations {

        internal static XmlNodeList getAicNodes() {
            return DataProcessor.aicCache.Get(DataProcessor.audioIntroConfig).SelectNodes("AudioIntroConfig/CurrentObservations/intro");
        }

        /// <summary>
        /// Lowers the day's low or raises its high to the observed temperature.
        /// </summary>
        static void updateActuals(XmlDocument actualsDoc, string sObsProcTm, string sTemp) {
            // Parsing with the invariant culture makes a value such as 71.5 read the same on any
            // locale; both bound nodes must exist and hold numbers.
            double temp = double.Parse(sTemp, CultureInfo.InvariantCulture);
            XmlNode lo = actualsDoc.SelectSingleNode("DerivedActualsRecord/ACData/ACloTmpF");
            XmlNode hi = actualsDoc.SelectSingleNode("DerivedActualsRecord/ACData/AChiTmpF");
            // The raw string is stored. Example: low 40, high 55, reading 38 makes the low 38 and
            // leaves the high; a reading of 47 changes neither.
            if (temp < double.Parse(lo.InnerText, CultureInfo.InvariantCulture)) { lo.InnerText = sTemp; }
            if (temp > double.Parse(hi.InnerText, CultureInfo.InvariantCulture)) { hi.InnerText = sTemp; }
            actualsDoc.SelectSingleNode("DerivedActualsRecord/ACHdr/procTm").InnerText = sObsProcTm;
        }

        /// <summary>
        /// The observation with its vocal sequence, and the actuals of its location's day: made
        /// by the day's first observation, widened by the later ones.
        /// </summary>
        public static FSharpList<DataProcessor.Action> processRecord(IEnumerable aicNodes, DataProcessor.ProcessingContext ctx, XmlElement record) {
            var doc = DataProcessor.recordDocument(record);
            var actions = FSharpList<DataProcessor.Action>.Cons(createVocalSequence(doc, aicNodes).Value, FSharpList<DataProcessor.Action>.Empty);
            var found = setup(record, ctx);
            if (found == null) { return actions; }
            var actualsDoc = found.Value.Item6;
            if (actualsDoc == null) {
                // The second and third items are the temperature and processing time that
                // updateActuals takes.
                actualsDoc = createFromNull(found.Value.Item4, found.Value.Item1, found.Value.Item3, found.Value.Item5, found.Value.Item2);
            } else {
                updateActuals(actualsDoc, found.Value.Item3, found.Value.Item2);
            }
            return FSharpList<DataProcessor.Action>.Cons(actions.Head, FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd("DerivedActualsRecord", actualsDoc.DocumentElement), FSharpList<DataProcessor.Action>.Empty));
        }
    }
}
