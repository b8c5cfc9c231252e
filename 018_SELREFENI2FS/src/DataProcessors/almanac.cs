/*
 * Turns a forecast record into a derived almanac record. Each DFData child that has a locValDay
 * value becomes an AlmanacData element carrying its sun and moon rise/set nodes plus a MoonPhases
 * list, and these elements are appended to a keyed copy of the record. processRecord is the entry
 * point and stops early when the record's processing time is empty. Otherwise createDerivedRecord
 * computes moon phase times once and feeds them to createAlmanacRecord for every DFData element.
 * MoonPhaseProps and the two exception types implement F#-style structural equality and hashing,
 * and MoonPhaseProps also ordering, so they behave like F# records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using SELREFEN.Util;
using SELREFEN.I2.Util.DataAccess;
using System.Web;
using System.Globalization;
using System.Runtime.Serialization;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace SELREFEN.I2.FS.DataProcessors {
    public static partial class Almanac {

        /// <summary>
        /// Builds a detached AlmanacData element in dfData's document, so the caller must still
        /// attach or import it. sDay needs at least eight characters or Substring throws. The date
        /// attribute swaps its two four-character halves, so "ABCDEFGH" becomes "EFGHABCD", while
        /// locValDay keeps the raw value.
        /// </summary>
        static XmlElement createDFData(XmlElement dfData, string sDay) {
            var dfDataElem = dfData.OwnerDocument.CreateElement("AlmanacData");
            dfDataElem.SetAttribute("date", sDay.Substring(4, 4) + sDay.Substring(0, 4));
            dfDataElem.SetAttribute("locValDay", sDay);

            // Each of the four rise/set values is copied from the dfData child of the same name
            // into the new element; the returned copies are not needed here.
            var nodeName = "sunrise";
            var copy = XmlProcessor.copyNode(dfDataElem, nodeName, dfData, nodeName);
            nodeName = "sunset";
            copy = XmlProcessor.copyNode(dfDataElem, nodeName, dfData, nodeName);
            nodeName = "moonrise";
            copy = XmlProcessor.copyNode(dfDataElem, nodeName, dfData, nodeName);
            nodeName = "moonset";
            copy = XmlProcessor.copyNode(dfDataElem, nodeName, dfData, nodeName);
            return dfDataElem;
        }

        /// <summary>
        /// Compares calendar dates only, checking year, then month, then day and ignoring the time
        /// of day, so a phase on day d itself does not count as past. Example: a phase in month 3
        /// with m = 4 in the same year returns true at the month check.
        /// </summary>
        static bool isPhaseInThePast(DateTime phase, int y, int m, int d) {
            if (phase.Year < y) { return true; }
            if (phase.Year == y && phase.Month < m) { return true; }
            if (phase.Year == y && phase.Month == m) { return phase.Day < d; }
            return false;
        }

        /// <summary>
        /// Moon phase icon, phase name and date
        /// </summary>
        [Serializable]
        public sealed class MoonPhaseProps : IEquatable<MoonPhaseProps>, IStructuralEquatable, IComparable<MoonPhaseProps>, IComparable, IStructuralComparable {
            internal string iconValue;
            internal string phaseValue;
            internal string dateValue;
            public string icon { get { return iconValue; } }
            public string phase { get { return phaseValue; } }
            public string date { get { return dateValue; } }
            public MoonPhaseProps(string icon, string phase, string date) {
                this.iconValue = icon;
                this.phaseValue = phase;
                this.dateValue = date;
            }

            /// <summary>
            /// Orders ordinally by icon, then phase, then date, with each later field deciding only
            /// when the earlier ones tie; any instance sorts after null.
            /// </summary>
            public int CompareTo(MoonPhaseProps obj) {
                if (obj == null) { return 1; }
                var result = string.CompareOrdinal(iconValue, obj.iconValue);
                if (result != 0) { return result; }
                result = string.CompareOrdinal(phaseValue, obj.phaseValue);
                if (result != 0) { return result; }
                return string.CompareOrdinal(dateValue, obj.dateValue);
            }

            /// <summary>
            /// An argument that is not a MoonPhaseProps throws InvalidCastException at the cast;
            /// the overload below ignores its comparer.
            /// </summary>
            public int CompareTo(object obj) {
                return CompareTo((MoonPhaseProps)obj);
            }

            public int CompareTo(object obj, IComparer comp) {
                return CompareTo((MoonPhaseProps)obj);
            }

            /// <summary>
            /// Mixes a string's hash into the running hash, adding shifted forms of the previous
            /// value so that earlier fields affect the result; a null string contributes 0.
            /// </summary>
            static int combineHash(int hash, string value) {
                var valueHash = value != null ? value.GetHashCode() : 0;
                return -1640531527 + (valueHash + ((hash << 6) + (hash >> 2)));
            }

            /// <summary>
            /// Folds date, phase and icon in that fixed order and does not consult the comparer;
            /// equal objects share all three strings and so get the same hash.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp) {
                var hash = 0;
                hash = combineHash(hash, dateValue);
                hash = combineHash(hash, phaseValue);
                hash = combineHash(hash, iconValue);
                return hash;
            }

            public override int GetHashCode() {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp) {
                var other = obj as MoonPhaseProps;
                if (other == null) { return false; }
                return Equals(other);
            }

            /// <summary>
            /// Equality is ordinal on all three fields, which agrees with CompareTo returning zero
            /// and with the hash above.
            /// </summary>
            public bool Equals(MoonPhaseProps obj) {
                if (obj == null) { return false; }
                return string.Equals(iconValue, obj.iconValue)
                    && string.Equals(phaseValue, obj.phaseValue)
                    && string.Equals(dateValue, obj.dateValue);
            }

            public override bool Equals(object obj) {
                var other = obj as MoonPhaseProps;
                if (other != null) { return Equals(other); }
                return false;
            }
        }


        /// <summary>
        /// Builds the stamp key as the year in invariant culture followed by pad(month) and
        /// pad(day), then passes it with lat and phaseKey to getMoonPhaseProp; the result is always
        /// Some.
        /// </summary>
        static FSharpOption<MoonPhaseProps> buildMoonPhaseRec<T>(DateTime phase, T lat, double phaseKey) {
            var y = phase.Year.ToString(CultureInfo.InvariantCulture);
            var m = pad(phase.Month);
            var d = pad(phase.Day);
            var stampKey = y + m + d;
            return FSharpOption<MoonPhaseProps>.Some(getMoonPhaseProp(lat, stampKey, phaseKey));
        }

        [Serializable]
        public class InvalidPhaseKeyException : Exception, IStructuralEquatable {
            internal string data0;
            public InvalidPhaseKeyException(string data0) { this.data0 = data0; }
            public InvalidPhaseKeyException() { }
            protected InvalidPhaseKeyException(SerializationInfo info, StreamingContext context) : base(info, context) { }

            public string Data0 { get { return data0; } }

            public int GetHashCode(IEqualityComparer comp) {
                return -1640531527 + (data0 != null ? data0.GetHashCode() : 0);
            }

            public override int GetHashCode() {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp) {
                return Equals(obj as Exception);
            }

            public bool Equals(Exception obj) {
                var other = obj as InvalidPhaseKeyException;
                if (other == null) { return false; }
                return string.Equals(Data0, other.Data0);
            }

            public override bool Equals(object obj) {
                var other = obj as Exception;
                if (other != null) { return Equals(other); }
                return false;
            }
        }

        [Serializable]
        public class InvalidDaypartException : Exception, IStructuralEquatable {
            internal string data0;
            public InvalidDaypartException(string data0) { this.data0 = data0; }
            public InvalidDaypartException() { }
            protected InvalidDaypartException(SerializationInfo info, StreamingContext context) : base(info, context) { }

            public string Data0 { get { return data0; } }

            public int GetHashCode(IEqualityComparer comp) {
                return -1640531527 + (data0 != null ? data0.GetHashCode() : 0);
            }

            public override int GetHashCode() {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp) {
                return Equals(obj as Exception);
            }

            public bool Equals(Exception obj) {
                var other = obj as InvalidDaypartException;
                if (other == null) { return false; }
                return string.Equals(Data0, other.Data0);
            }

            public override bool Equals(object obj) {
                var other = obj as Exception;
                if (other != null) { return Equals(other); }
                return false;
            }
        }
        
        /// <summary>
        /// Returns null, which F# treats as None, when dfData has no locValDay child or its text is
        /// empty, so the caller skips that DFData element.
        /// </summary>
        static FSharpOption<XmlElement> createAlmanacRecord(XmlElement dfData, FSharpList<SELREFEN.I2.Util.MoonPhase> phaseTimes) {
            var locValDayNode = dfData.SelectSingleNode("locValDay");
            if (locValDayNode == null || String.IsNullOrEmpty(locValDayNode.InnerText)) { return null; }
            var locValDayString = locValDayNode.InnerText;
            var dfDataElem = createDFData(dfData, locValDayString);

            // The MoonPhases container is appended before any rows exist so that createMoonPhase
            // has a parent to write into.
            var moonPhaseNode = XmlProcessor.appendElement(dfDataElem, "MoonPhases");

            // createMoonPhaseProperties receives the raw locValDay string and the phase times
            // shared across the whole record.
            var moonPhaseProps = createMoonPhaseProperties(locValDayString, phaseTimes);

            FSharpFunc<MoonPhaseProps, Unit> addMoonInfo = FSharpFunc<MoonPhaseProps, Unit>.FromConverter(mpProp => { createMoonPhase(moonPhaseNode, mpProp); return null; });


            // Rows are written only when at least five properties exist, and then only the first
            // five; with four or fewer, MoonPhases stays empty.
            FSharpList<MoonPhaseProps> moonTableRows = (moonPhaseProps.Length >= 5) ?
                Microsoft.FSharp.Collections.SeqModule.ToList(Microsoft.FSharp.Collections.SeqModule.Take(5, moonPhaseProps)) :
                FSharpList<MoonPhaseProps>.Empty;

            Microsoft.FSharp.Collections.ListModule.Iterate(addMoonInfo, moonTableRows);

            return FSharpOption<XmlElement>.Some(dfDataElem);
        }

        /// <summary>
        /// Phase times start from today's local date at 03:00, and the value 4 is passed to
        /// CalcPhases unchanged. The sequence becomes an F# list so the same values can be reused
        /// for every DFData element.
        /// </summary>
        static FSharpList<SELREFEN.I2.Util.MoonPhase> getPhaseTimes() {
            
            var currentTime = DateTime.Now;

            var datetime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 3, 0, 0);

            var phaseTimes = SELREFEN.I2.Util.MoonPhaseProcessor.CalcPhases(datetime, 4);

            return Microsoft.FSharp.Collections.SeqModule.ToList<SELREFEN.I2.Util.MoonPhase>(phaseTimes);
        }

        /// <summary>
        /// Phase times are computed once for the whole record. appendKeyElements then builds the
        /// keyed copy that every almanac element is appended to.
        /// </summary>
        static FSharpList<DataProcessor.Action> createDerivedRecord(XmlElement record, string sProcTmVal) {

            var phaseTimes = getPhaseTimes();
            
            var copiedForecastRecord = appendKeyElements(record, sProcTmVal);

            FSharpFunc<XmlElement, Unit> appendNodeFn = FSharpFunc<XmlElement, Unit>.FromConverter(dfData =>
            {
                Microsoft.FSharp.Core.OptionModule.Iterate(FSharpFunc<XmlElement, Unit>.FromConverter(dfDataElem =>
                {
                    // ImportNode with deep = true makes a full copy, children included, owned by
                    // the copied record's document; this is required to append an element that was
                    // created in dfData's document.
                    var dfDataElemCopy = copiedForecastRecord.AppendChild(copiedForecastRecord.OwnerDocument.ImportNode(dfDataElem, true));
                    return null;
                }), createAlmanacRecord(dfData, phaseTimes));

                return null;

            });

            // Only direct DFData children are processed, in document order; elements that yield
            // None add nothing.
            var dfDataNodes = record.SelectNodes("DFData");

            Microsoft.FSharp.Collections.SeqModule.Iterate(appendNodeFn, Microsoft.FSharp.Collections.SeqModule.Cast<XmlElement>(dfDataNodes));

            // Always returns one Add action keyed by the copied element's name, even when no
            // DFData element produced an almanac element.
            return FSharpList<DataProcessor.Action>.Cons(DataProcessor.Action.NewAdd(copiedForecastRecord.Name, (XmlElement)copiedForecastRecord), FSharpList<DataProcessor.Action>.Empty);
        }

        /// <summary>
        /// Only an empty processing time stops processing and gives an empty action list.
        /// </summary>
        public static FSharpList<DataProcessor.Action> processRecord<T>(T ctx, XmlElement record) {
            var sProcTmVal = getProcTimeValue(record);
            if (string.Equals(sProcTmVal, "")) { return FSharpList<DataProcessor.Action>.Empty; }
            return createDerivedRecord(record, sProcTmVal);
        }
    }
    
}
