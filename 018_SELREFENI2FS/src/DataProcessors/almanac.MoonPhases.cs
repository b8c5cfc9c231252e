using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.Util;

namespace SELREFEN.I2.FS.DataProcessors {
    public static partial class Almanac {

        static string pad(int value) {
            return value.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The phase names by phase key: whole keys are the four phases, half keys the days
        /// between them.
        /// </summary>
        static readonly string[] phaseNames = { "New Moon", "Waxing Crescent", "First Quarter", "Waxing Gibbous", "Full Moon", "Waning Gibbous", "Last Quarter", "Waning Crescent" };

        /// <summary>
        /// The icon is the phase key in half steps (0 to 7); the latitude does not change it.
        /// </summary>
        static MoonPhaseProps getMoonPhaseProp<T>(T lat, string date, double phaseKey) {
            int step = (int)(phaseKey * 2);
            if (step < 0 || step >= phaseNames.Length || step != phaseKey * 2) { throw new InvalidPhaseKeyException(phaseKey.ToString(CultureInfo.InvariantCulture)); }
            return new MoonPhaseProps(step.ToString(CultureInfo.InvariantCulture), phaseNames[step], date);
        }

        /// <summary>
        /// The phases that are not past on the day (MMddyyyy), in the order calculated.
        /// </summary>
        static MoonPhaseProps[] createMoonPhaseProperties(string sDay, FSharpList<MoonPhase> phaseTimes) {
            int m = int.Parse(sDay.Substring(0, 2), CultureInfo.InvariantCulture);
            int d = int.Parse(sDay.Substring(2, 2), CultureInfo.InvariantCulture);
            int y = int.Parse(sDay.Substring(4, 4), CultureInfo.InvariantCulture);
            return phaseTimes.Where(p => !isPhaseInThePast(p.Date, y, m, d)).Select(p => buildMoonPhaseRec(p.Date, (Unit)null, p.Phase).Value).ToArray();
        }

        static XmlNode createMoonPhase(XmlNode moonPhases, MoonPhaseProps props) {
            XmlNode moonPhase = XmlProcessor.appendElement(moonPhases, "MoonPhase");
            XmlProcessor.appendAttribute(moonPhase, "icon", props.icon);
            XmlProcessor.appendAttribute(moonPhase, "phase", props.phase);
            XmlProcessor.appendAttribute(moonPhase, "date", props.date);
            return moonPhase;
        }

        /// <summary>
        /// The almanac record of the forecast: its location and processing time.
        /// </summary>
        static XmlNode appendKeyElements(XmlElement record, string sProcTmVal) {
            Tuple<XmlDocument, XmlNode> tuple = XmlProcessor.createDocument("AlmanacRecord");
            XmlProcessor.appendTextElement(tuple.Item2, "coopId", XmlUtil.GetNodeValue(record.SelectSingleNode("DFHdr/coopId")));
            XmlProcessor.appendTextElement(tuple.Item2, "procTm", sProcTmVal);
            return tuple.Item2;
        }

        static string getProcTimeValue(XmlElement record) {
            return XmlUtil.GetNodeValue(record.SelectSingleNode("DFHdr/procTm")) ?? "";
        }
    }
}
