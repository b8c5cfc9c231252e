/*
 * Turns bulletin records into the XML document of bulletin crawls. getLabel and getText take a
 * record's own label and text, falling back to its event XML when those are empty. macroSub fills
 * the {EXPIRE} and {COUNTIES} placeholders: location codes are mapped to a type, grouped by type,
 * and each group's names are joined into an English list. formatBulletinCrawls then writes one
 * Bulletin element per record and adds a text-to-speech clip when one is produced. The nested
 * classes are the F# function values that the Seq, List and Map calls take as folders, filters and
 * mappers.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Collections.Generic;
using BCommon = SELREFEN.I2.FS.Bulletin.BCommon;

using Tools = SELREFEN.Util.Toolbox;
using System.Globalization;

using DefinedPairs = System.Tuple<string, string>;
using LocationPair = System.Tuple<string, System.Collections.Generic.IEnumerable<string>>;

namespace SELREFEN.I2.FS.Bulletin
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class Formatting
    {

        /// <summary>
        /// Uses the record's own label unless it is null or empty, then the event description under
        /// DerivedBECrawl; if that node is missing too, reading InnerText on null throws.
        /// </summary>
        internal static string getLabel(BCommon.BulletinRecord br)
        {
            if (string.IsNullOrEmpty(br.vh.Label))
            {
                var dom = br.vg; return dom.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eDesc").InnerText;
            }
            return br.vh.Label;
        }

        /// <summary>
        /// An empty override path means the narrative node bNarrTxt; otherwise the override is
        /// evaluated as an XPath against the record's XML. Either way the result is null when
        /// nothing matches, which getBulletinText turns into "".
        /// </summary>
        internal static XmlNode tryGetOverrideText(BCommon.BulletinRecord br)
        {
            if (string.IsNullOrEmpty(br.vh.TextElementOverride))
            {
                var dom = br.vg; return dom.SelectSingleNode("DerivedBECrawl/BEData/bNarrTxt");
            }
            return br.vg.SelectSingleNode(br.vh.TextElementOverride);
        }

        /// <summary>
        /// Each child with non-empty text is trimmed and followed by one space, then the trailing
        /// space is cut. Example: children "  Heavy rain ", "" and "Flooding" give "Heavy rain
        /// Flooding", because the empty child is dropped by NonEmptyText before folding.
        /// </summary>
        internal static string combineTextNodes(XmlNode n)
        {
            var folder = new SELREFEN.I2.FS.Bulletin.Formatting.TextFolder();
            string acc = ""; var pred = new SELREFEN.I2.FS.Bulletin.Formatting.NonEmptyText(); var nodes = n.ChildNodes;
            return SeqModule.Fold<XmlNode, string>(folder, acc, SeqModule.Filter<XmlNode>(pred, SeqModule.Cast<XmlNode>(nodes))).TrimEnd();
        }

        /// <summary>
        /// A non-empty Text on the record wins over the XML narrative.
        /// </summary>
        internal static string getText(BCommon.BulletinRecord br)
        {
            if (!string.IsNullOrEmpty(br.vh.Text))
            {
                return br.vh.Text;
            }
            return getBulletinText(br);
        }

        /// <summary>
        /// Maps a location code to the type name used as its group key. The code needs at least
        /// three characters followed by an integer, since the suffix is parsed before any test and
        /// parsing throws otherwise. Example: "VAC501" has prefix VAC and number 501, so it yields
        /// "nolabel", while "vac012" yields "counties"; prefixes not tested here also fall to
        /// "counties".
        /// </summary>
        internal static string getLocationTypeByCode(string bLocCd)
        {
            int num = LanguagePrimitives.ParseInt32(bLocCd.Substring(3));
            // Matched case-insensitively ahead of the prefix tests, so only this one DCC code is
            // unlabelled; every other DCC code becomes "counties".
            if (string.Equals(bLocCd.ToUpper(), "DCC001"))
            {
                return "nolabel";
            }
            string prefix = bLocCd.Substring(0, 3).ToUpper();
            if (string.Equals(prefix, "LAC"))
            {
                return "parishes";
            }
            if (string.Equals(prefix, "PRC"))
            {
                return "municipalities";
            }
            if (string.Equals(prefix, "GUC") || string.Equals(prefix, "VIC"))
            {
                return "nolabel";
            }
            if (string.Equals(prefix, "VAC"))
            {
                if (num >= 500)
                {
                    return "nolabel";
                }
                return "counties";
            }
            return "counties";
        }

        /// <summary>
        /// Returns a function that finds the first pair whose key equals name and gives that pair's
        /// items as an F# list, or an empty list when no key matches; later pairs with the same key
        /// are ignored.
        /// </summary>
        internal static FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpList<c>> findItems<a, b, c>(a name) where b : IEnumerable<c>
        {
            FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpOption<global::System.Tuple<a, b>>> finder = new SELREFEN.I2.FS.Bulletin.Formatting.TryFindByKey<a, b, c>(new SELREFEN.I2.FS.Bulletin.Formatting.KeyEquals<a, b, c>(name));
            return new SELREFEN.I2.FS.Bulletin.Formatting.FindItemsClosure<a, b, c>(finder);
        }

        /// <summary>
        /// Location nodes matching the record's own code are placed ahead of all bLocations, so
        /// after Distinct, which keeps first occurrences, that location's (type, name) pair comes
        /// first and its repeat from the full list is dropped. The distinct pairs then go to
        /// JobCommon.groupTuplesByKey, whose (type, names) pairs macroSub reads.
        /// </summary>
        internal static IEnumerable<LocationPair> buildLocPairs<a>(a @record) where a : XmlNode
        {
            var pkExtractor = new SELREFEN.I2.FS.Bulletin.Formatting.LocationPairExtractor();
            FSharpList<DefinedPairs> locPairs = SeqModule.ToList<DefinedPairs>(SeqModule.Map<XmlNode, DefinedPairs>(pkExtractor, SeqModule.Append<XmlNode>(getMatchingLocNodes<a>(@record), SeqModule.Cast<XmlNode>(@record.SelectNodes("//BEHdr/bLocations")))));
            var distinctPairs = SeqModule.Distinct<DefinedPairs>(locPairs);
            IEnumerable<DefinedPairs> pairs = distinctPairs;
            return JobCommon.groupTuplesByKey(pairs);
        }

        /// <summary>
        /// Joins names as an English list, appending ld.vw for two or more names and ld.vv for one;
        /// empty gives "". Examples: [A] gives "A"+vv, [A;B] "A and B"+vw, [A;B;C] "A, B, and
        /// C"+vw, and [A;B;C;D] recurses on the tail to give "A, B, C, and D"+vw.
        /// </summary>
        internal static string joinLocationNames(BCommon.LocationDef ld, FSharpList<string> names)
        {
            // TailOrNull is null only on the empty list, so this branch holds at least one name;
            // each deeper test checks for one more.
            if (names.TailOrNull != null)
            {
                FSharpList<string> list = names;
                FSharpList<string> rest;
                string last;
                if (list.TailOrNull.TailOrNull != null)
                {
                    rest = list.TailOrNull;
                    string first;
                    string second;
                    if (rest.TailOrNull.TailOrNull == null)
                    {
                        second = rest.HeadOrDefault;
                        first = list.HeadOrDefault;
                        return first + " and " + second + ld.vw;
                    }
                    FSharpList<string> restAfterSecond = rest.TailOrNull; string middle;
                    if (restAfterSecond.TailOrNull.TailOrNull == null)
                    {
                        last = restAfterSecond.HeadOrDefault;
                        middle = rest.HeadOrDefault;
                        first = list.HeadOrDefault;
                        return first + ", " + middle + ", and " + last + ld.vw;
                    }
                    // Four or more names: emit the head and recurse on the tail until three
                    // remain.
                    FSharpList<string> remaining = list.TailOrNull;
                    first = list.HeadOrDefault;
                    return first + ", " + joinLocationNames(ld, remaining);
                }
                last = list.HeadOrDefault;
                return last + ld.vv;
            }
            return "";
        }

        /// <summary>
        /// Appends the location's joined names to acc, with " and " between only when acc already
        /// holds text; a location with no names leaves acc unchanged, so empty groups add no stray
        /// separator.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static string combineNonPrimaryLocations(BCommon.LocationDef v, string acc)
        {
            if (v.vu.TailOrNull != null)
            {
                string ampersand; if (string.IsNullOrEmpty(acc))
                {
                    ampersand = "";
                }
                else
                {
                    ampersand = " and ";
                }
                return acc + ampersand + combineList(v);
            }
            return acc;
        }

        /// <summary>
        /// Builds a function that folds the location table in key order, starting from
        /// countyReplaceStr and appending every group except primaryKey's. Example: counties [A;B]
        /// and parishes [C] give "A and B"+vw+" and C"+vv, each part with its own entry's words.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpFunc<FSharpMap<a, BCommon.LocationDef>, string> combineLocations<a>(string countyReplaceStr, a primaryKey)
        {
            var folder = new SELREFEN.I2.FS.Bulletin.Formatting.NonPrimaryFolder<a>(primaryKey);
            return new SELREFEN.I2.FS.Bulletin.Formatting.LocationCombiner<a>(countyReplaceStr, folder);
        }

        /// <summary>
        /// Whenever {EXPIRE} appears, the event end time under //BEHdr/bEvent/eEndTmUTC must be in
        /// yyyyMMddHHmm form; it is printed as hour, minute and AM/PM designator in the current
        /// culture, so an hour-minute part of 1405 becomes 2:05 PM under an English culture. Text
        /// without the placeholder is returned untouched and the XML is not read.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static string substituteExpiration(XmlNode @record, string text)
        {
            if (text.Contains("{EXPIRE}"))
            {
                return text.Replace("{EXPIRE}", Tools.StringToDateTime(@record.SelectSingleNode("//BEHdr/bEvent/eEndTmUTC").InnerText, "yyyyMMddHHmm", true).ToString("h:mm tt"));
            }
            return text;
        }

        /// <summary>
        /// The narrative (or the override element) with its lines joined; "" when the override
        /// element is missing.
        /// </summary>
        internal static string getBulletinText(BCommon.BulletinRecord br)
        {
            XmlNode node = tryGetOverrideText(br);
            return (node == null) ? "" : combineTextNodes(node);
        }

        /// <summary>
        /// The location of the record's own derived key (its first part), which is named first.
        /// </summary>
        internal static IEnumerable<XmlNode> getMatchingLocNodes<a>(a @record) where a : XmlNode
        {
            // The root element's derivedKey is split at '_' and its first part used as the code; a
            // missing attribute gives "", which matches only bLocations whose bLocCd is empty.
            string bLocCd = ((XmlElement)@record.SelectSingleNode("/*")).GetAttribute("derivedKey").Split('_')[0];
            return SeqModule.Cast<XmlNode>(@record.SelectNodes("//BEHdr/bLocations[bLocCd='" + bLocCd + "']"));
        }

        internal static string combineList(BCommon.LocationDef v)
        {
            return joinLocationNames(v, v.vu);
        }

        /// <summary>
        /// Turns the option from TryFindByKey into a list; F# represents None as null, so a null
        /// argument means no pair was found.
        /// </summary>
        internal static FSharpList<c> uj<a, b, c>(FSharpOption<global::System.Tuple<a, b>> found) where b : IEnumerable<c>
        {
            return (found == null) ? FSharpList<c>.Empty : ListModule.OfSeq<c>(found.Value.Item2);
        }

        /// <summary>
        /// Replaces {EXPIRE} by the event's end time, {COUNTIES} by the names of the bulletin's
        /// locations (counties first, then the other types), then each {key} by the product config's
        /// value. A text with a key the config lacks is left with its keys.
        /// </summary>
        internal static string macroSub(BCommon.BulletinRecord br, SELREFEN.I2.PlaylistManagement.ProductConfig productCfg)
        {
            // {EXPIRE} is substituted first, using the record's XML vg and its text ve.
            string text = substituteExpiration(br.vg, br.ve);
            if (text.Contains("{COUNTIES}"))
            {
                // Each grouped (type, names) pair becomes a LocationDef carrying that type's words
                // from BCommon.locationWords, keyed by type in an F# map.
                var locations = new List<global::System.Tuple<string, BCommon.LocationDef>>();
                foreach (LocationPair pair in buildLocPairs(br.vg))
                {
                    global::System.Tuple<string, string> words = BCommon.locationWords[pair.Item1];
                    locations.Add(global::System.Tuple.Create(pair.Item1, new BCommon.LocationDef(ListModule.OfSeq(pair.Item2), words.Item1, words.Item2)));
                }
                FSharpMap<string, BCommon.LocationDef> table = MapModule.OfSeq(locations);
                // Counties are joined first and seed the fold whose primary key is "counties", so
                // counties lead and every other type follows in key order after " and "; with no
                // counties the seed is "" and the first other group gets no leading " and ".
                string counties = table.ContainsKey("counties") ? combineList(table["counties"]) : "";
                text = text.Replace("{COUNTIES}", combineLocations<string>(counties, "counties").Invoke(table));
            }
            // Only text still holding a brace is passed to productCfg.FindKey; a null result keeps
            // the text as it stands.
            return text.Contains("{") ? (productCfg.FindKey(text) ?? text) : text;
        }

        /// <summary>
        /// Writes one Bulletin element under root: index and derivedKey attributes, then Label,
        /// Text, VisualStyle, AudioStyle, Priority, Phenomena and Significance children in that
        /// order, with null phenomena or significance written as empty text. Numbers use the
        /// invariant culture so the XML does not vary with locale.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        internal static void appendBulletinNodes(XmlNode root, int idx, BCommon.BulletinRecord add)
        {
            XmlNode bulletin = XmlProcessor.appendElement(root, "Bulletin");
            XmlProcessor.appendAttribute(bulletin, "index", idx.ToString(CultureInfo.InvariantCulture));
            XmlProcessor.appendAttribute(bulletin, "derivedKey", add.us);
            string text = add.vd;
            XmlNode xmlNode = XmlProcessor.appendTextElement(bulletin, "Label", text);
            text = add.ve;
            xmlNode = XmlProcessor.appendTextElement(bulletin, "Text", text);
            text = add.vh.VisualStyle.ToString(CultureInfo.InvariantCulture);
            xmlNode = XmlProcessor.appendTextElement(bulletin, "VisualStyle", text);
            text = add.vf.ToString(CultureInfo.InvariantCulture);
            xmlNode = XmlProcessor.appendTextElement(bulletin, "AudioStyle", text);
            text = add.vh.Priority.ToString(CultureInfo.InvariantCulture);
            xmlNode = XmlProcessor.appendTextElement(bulletin, "Priority", text);
            text = add.vh.Phenomena ?? "";
            xmlNode = XmlProcessor.appendTextElement(bulletin, "Phenomena", text);
            text = add.vh.Significance ?? "";
            xmlNode = XmlProcessor.appendTextElement(bulletin, "Significance", text);
            // The two clip elements are added only when text-to-speech yields a value; the
            // duration is rounded up to whole seconds, so 12.3 seconds is written as 13.
            global::Microsoft.FSharp.Core.FSharpOption<global::SELREFEN.SE.Audio.TextToSpeechInfo> ttsInfo = TextToSpeechJobs.TextToSpeech(add.ve, true, true);
            if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<FSharpOption<global::SELREFEN.SE.Audio.TextToSpeechInfo>>(ttsInfo, null))
            {
                text = ttsInfo.Value.Filename;
                xmlNode = XmlProcessor.appendTextElement(bulletin, "TtsAudioClip", text);
                text = ((int)global::System.Math.Ceiling(ttsInfo.Value.Duration.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
                xmlNode = XmlProcessor.appendTextElement(bulletin, "TtsAudioClipSeconds", text);
            }
        }

        /// <summary>
        /// The root BulletinCrawls carries key "active" and the next run as a yyyyMMddHHmmss
        /// expiration; records are appended in list order with zero-based indexes, so the first
        /// bulletin has index 0.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static XmlDocument formatBulletinCrawls(FSharpList<BCommon.BulletinRecord> adds, DateTime nextRun)
        {
            global::System.Tuple<XmlDocument, XmlNode> tuple = XmlProcessor.createDocument("BulletinCrawls");
            XmlNode main = tuple.Item2;
            XmlDocument document = tuple.Item1;
            XmlProcessor.appendAttribute(main, "key", "active");
            XmlProcessor.appendAttribute(main, "expiration", nextRun.ToString("yyyyMMddHHmmss"));
            ListModule.IterateIndexed(new SELREFEN.I2.FS.Bulletin.Formatting.BulletinAppender(main), adds);
            return document;
        }

        /// <summary>
        /// Fold step for combineTextNodes: trims a node's text and appends it plus a separating
        /// space.
        /// </summary>
        [global::System.Serializable]
        internal class TextFolder : OptimizedClosures.FSharpFunc<string, XmlNode, string>
        {
            internal TextFolder(){}

            public override string Invoke(string acc, XmlNode node)
            {
                return acc + node.InnerText.Trim() + " ";
            }
        }

        /// <summary>
        /// Filter for combineTextNodes that keeps nodes whose InnerText is not null or empty;
        /// whitespace-only text passes.
        /// </summary>
        [global::System.Serializable]
        internal class NonEmptyText : FSharpFunc<XmlNode, bool>
        {
            internal NonEmptyText(){}

            public override bool Invoke(XmlNode node)
            {
                return !string.IsNullOrEmpty(node.InnerText);
            }
        }

        /// <summary>
        /// Predicate comparing a pair's key with name by F# structural equality.
        /// </summary>
        [global::System.Serializable]
        internal class KeyEquals<a, b, c> : FSharpFunc<global::System.Tuple<a, b>, bool> where b : IEnumerable<c>
        {
            public a name;

            internal KeyEquals(a name)
            {
                this.name = name;
            }

            public override bool Invoke(global::System.Tuple<a, b> tupledArg)
            {
                var key = tupledArg.Item1;
                return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<a>(key, name);
            }
        }

        /// <summary>
        /// Wraps Seq.tryFind with the stored predicate, returning the first matching pair or None.
        /// </summary>
        [global::System.Serializable]
        internal class TryFindByKey<a, b, c> : FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpOption<global::System.Tuple<a, b>>> where b : IEnumerable<c>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<global::System.Tuple<a, b>, bool> predicate;

            internal TryFindByKey(FSharpFunc<global::System.Tuple<a, b>, bool> predicate)
            {
                this.predicate = predicate;
            }

            public override FSharpOption<global::System.Tuple<a, b>> Invoke(IEnumerable<global::System.Tuple<a, b>> source)
            {
                return SeqModule.TryFind(predicate, source);
            }
        }

        /// <summary>
        /// The function findItems returns: runs the stored finder and passes its option to uj.
        /// </summary>
        [global::System.Serializable]
        internal class FindItemsClosure<a, b, c> : FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpList<c>> where b : IEnumerable<c>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpOption<global::System.Tuple<a, b>>> f;

            internal FindItemsClosure(FSharpFunc<IEnumerable<global::System.Tuple<a, b>>, FSharpOption<global::System.Tuple<a, b>>> f)
            {
                this.f = f;
            }

            public override FSharpList<c> Invoke(IEnumerable<global::System.Tuple<a, b>> x)
            {
                return Formatting.uj<a, b, c>(this.f.Invoke(x));
            }
        }

        /// <summary>
        /// Maps a bLocations node to the type from its uppercased bLocCd text and the bLoc
        /// attribute of bLocCd as the name; a node lacking bLocCd or that attribute throws.
        /// </summary>
        [global::System.Serializable]
        internal class LocationPairExtractor : FSharpFunc<XmlNode, global::System.Tuple<string, string>>
        {
            internal LocationPairExtractor(){}

            public override global::System.Tuple<string, string> Invoke(XmlNode n)
            {
                return new global::System.Tuple<string, string>(getLocationTypeByCode(n.SelectSingleNode("bLocCd").InnerText.ToUpper()), (string)((XmlNode)n.SelectSingleNode("bLocCd").Attributes["bLoc"]).Value);
            }
        }

        /// <summary>
        /// Map-fold step that skips the primary key's entry and hands every other entry to
        /// combineNonPrimaryLocations.
        /// </summary>
        [global::System.Serializable]
        internal class NonPrimaryFolder<a> : OptimizedClosures.FSharpFunc<string, a, BCommon.LocationDef, string>
        {
            public a primaryKey;

            internal NonPrimaryFolder(a primaryKey)
            {
                this.primaryKey = primaryKey;
            }

            public override string Invoke(string acc, a key, BCommon.LocationDef loc)
            {
                if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<a>(key, primaryKey))
                {
                    return Formatting.combineNonPrimaryLocations(loc, acc);
                }
                return acc;
            }
        }

        /// <summary>
        /// Holds the seed string and fold step so combineLocations can return a one-argument
        /// function over the table.
        /// </summary>
        [global::System.Serializable]
        internal class LocationCombiner<a> : FSharpFunc<FSharpMap<a, BCommon.LocationDef>, string>
        {
            public string countyReplaceStr;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<a, FSharpFunc<BCommon.LocationDef, string>>> folder;

            internal LocationCombiner(string countyReplaceStr, FSharpFunc<string, FSharpFunc<a, FSharpFunc<BCommon.LocationDef, string>>> folder)
            {
                this.countyReplaceStr = countyReplaceStr;
                this.folder = folder;
            }

            public override string Invoke(FSharpMap<a, BCommon.LocationDef> table)
            {
                return MapModule.Fold(this.folder, this.countyReplaceStr, table);
            }
        }

        /// <summary>
        /// Per-element action for List.iteri that forwards the index and record to
        /// appendBulletinNodes on the shared root and returns unit.
        /// </summary>
        internal class BulletinAppender : OptimizedClosures.FSharpFunc<int, BCommon.BulletinRecord, Unit>
        {
            public XmlNode root;

            internal BulletinAppender(XmlNode root)
            {
                this.root = root;
            }

            public override Unit Invoke(int idx, BCommon.BulletinRecord add)
            {
                Formatting.appendBulletinNodes(this.root, idx, add); return null;
            }
        }
    }
}
