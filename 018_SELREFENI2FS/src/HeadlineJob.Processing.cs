using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Microsoft.FSharp.Core;
using SELREFEN.I2;
using SELREFEN.I2.FS;
using SELREFEN.I2.Bulletin;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.I2.Util.DataAccess;
using System.Xml;
using Microsoft.FSharp.Collections;

namespace SELREFEN.I2.FS
{
    public static partial class HeadlineJob
    {
        #region job context
        /// <summary>
        /// Empty until the first HeadlineProcessingJob.Init runs, so a timer tick before then
        /// enqueues nothing.
        /// </summary>
        internal static readonly FSharpRef<FSharpOption<JobContext>> ctxt = new FSharpRef<FSharpOption<JobContext>>(null);

        /// <summary>
        /// Enqueues a processing job immediately.
        /// For use with the timer callback.
        /// </summary>
        internal static void enqueueJob()
        {
            // Does nothing when ctxt holds None, so a timer firing before any Init is silently
            // dropped.
            OptionModule.Iterate(new EnqueueHeadlineJob(), ctxt.contents);
        }

        /// <summary>
        /// A timer that lives for the whole application lifespan; its callback enqueues the headline job.
        /// </summary>
        internal readonly static System.Threading.Timer hlnTimer = new System.Threading.Timer(new TimerCallback((Object state) => { enqueueJob(); }));
        #endregion

        #region types
        /// <summary>
        /// This data structure is used to store all relevent headline information in a readable format
        /// that can be sorted before formatting and storing.
        /// </summary>
        [Serializable]
        internal sealed class HeadlineInfo : IEquatable<HeadlineInfo>, IStructuralEquatable
        {

            /// <summary>
            /// The type of headline (bulletin, marine, non-weather, multi-language).
            /// This corresponds to the name under the bulletin node in the final XML doc.
            /// </summary>
            internal readonly string hlnType;

            /// <summary>
            /// The phenomena code.
            /// </summary>
            internal readonly string phenom;

            /// <summary>
            /// The significance code.
            /// </summary>
            internal readonly string signif;

            /// <summary>
            /// The action code.
            /// </summary>
            internal readonly string action;

            /// <summary>
            /// The priority provided by the provider.
            /// </summary>
            internal readonly int priority;

            /// <summary>
            /// The unaltered text of the bulletin component.
            /// </summary>
            internal readonly string text;

            /// <summary>
            /// The expiration time provided by the provider.
            /// </summary>
            internal readonly DateTime expTime;

            /// <summary>
            /// The time in which this bulletin was processed by the relevant service agent.
            /// </summary>
            internal readonly DateTime procTime;

            /// <summary>
            /// The 2 character code representing the bulletin's type within the vocal system.
            /// </summary>
            internal readonly string vocalCd;

            /// <summary>
            /// The vocal sequence for this bulletin.
            /// </summary>
            internal readonly XmlNode vocalSeq;

            /// <summary>
            /// Fields are readonly, so a HeadlineInfo never changes after construction; sorting and
            /// distinct filtering rely on that.
            /// </summary>
            internal HeadlineInfo(string hlnType, string phenom, string signif, string action, int priority, string text, DateTime expTime, DateTime procTime, string vocalCd, XmlNode vocalSeq)
            {
                this.hlnType = hlnType;
                this.phenom = phenom;
                this.signif = signif;
                this.action = action;
                this.priority = priority;
                this.text = text;
                this.expTime = expTime;
                this.procTime = procTime;
                this.vocalCd = vocalCd;
                this.vocalSeq = vocalSeq;
            }

            /// <summary>
            /// The hash covers every field, hlnType included, so equal instances always hash alike.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if ((HeadlineInfo)null != this)
                {
                    return HeadlineJob.hashHeadlineInfo(comp, this, null);
                }
                return 0;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(Object obj, IEqualityComparer comp)
            {
                if ((HeadlineInfo)null != this)
                {
                    var that = obj as HeadlineInfo;
                    if (that != null)
                    {
                        // hlnType is checked here because equalsWithComparer leaves it out;
                        // dropping this check would make a marine and a regular headline with the
                        // same content compare equal.
                        return string.Equals(this.hlnType, that.hlnType) && HeadlineJob.equalsWithComparer(this, that, comp, null);
                    }
                    return false;
                }
                else
                {
                    return (object)null == obj;
                }
            }

            public bool Equals(HeadlineInfo obj)
            {
                if ((HeadlineInfo)null != this)
                {
                    if (obj != null)
                    {
                        // Compares all ten fields, with hlnType first.
                        return HeadlineJob.equalsHeadlineInfo(this, obj, null);
                    }
                    return false;
                }
                else
                {
                    return (object)null == obj;
                }
            }
            public override bool Equals(Object obj)
            {
                var that = obj as HeadlineInfo;
                return that != null && this.Equals(that);
            }
        }
        #endregion

        #region funcs

        /// <summary>
        /// Converts a bulletin document into a HeadlineInfo object.
        /// </summary>
        internal class ToHeadlineInfo : FSharpFunc<int, HeadlineInfo>
        {
            public XmlDocument doc { get; set; }
            public string hlnType { get; set; }
            public string phenom { get; set; }
            public string signif { get; set; }
            public string action { get; set; }

            internal ToHeadlineInfo(XmlDocument doc, string hlnType, string phenom, string signif, string action)
            {
                this.doc = doc;
                this.hlnType = hlnType;
                this.phenom = phenom;
                this.signif = signif;
                this.action = action;
            }

            public override HeadlineInfo Invoke(int e)
            {
                // Each SelectSingleNode path must exist; a missing node returns null and reading
                // InnerText throws, which aborts the whole run.
                var headlineText = doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/bHdln/bHdlnTxt").InnerText;
                // Expiry is parsed to the minute and processing time to the second; the two
                // patterns must match the stored formats.
                var exp = Toolbox.StringToDateTime(doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/eExpTmUTC").InnerText, "yyyyMMddHHmm", false);
                var procTime = Toolbox.StringToDateTime(doc.SelectSingleNode("DerivedBEHeadline/BEHdr/procTm").InnerText, "yyyyMMddHHmmss", false);
                var bvcd = doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/bHdln/bVocHdlnCd").InnerText;
                var vocalHln = doc.SelectSingleNode("DerivedBEHeadline/vocalSeq");
                // The priority is the looked-up value passed in as e, not anything read from the
                // document.
                return new HeadlineInfo(hlnType, phenom, signif, action, e, headlineText, exp, procTime, bvcd, vocalHln);
            }
        }

        /// <summary>
        /// Sorts regular headlines before marine headlines, then by descending priority,
        /// then by the most recent processing time.
        /// </summary>
        [Serializable]
        internal class CompareHeadlines : OptimizedClosures.FSharpFunc<HeadlineInfo, HeadlineInfo, int>
        {
            internal CompareHeadlines()
            {
            }

            public override int Invoke(HeadlineInfo e1, HeadlineInfo e2)
            {
                // Type decides first: every Headline sorts ahead of every MarineHeadline, whatever
                // the priority. Other type names fall through to the priority test.
                if (string.Equals(e1.hlnType, "Headline") && string.Equals(e2.hlnType, "MarineHeadline"))
                {
                    return -1;
                }
                if (string.Equals(e1.hlnType, "MarineHeadline") && string.Equals(e2.hlnType, "Headline"))
                {
                    return 1;
                }
                if (e1.priority != e2.priority)
                {
                    // Subtracting gives descending priority, for example 5 before 2 because 2 - 5
                    // < 0. This relies on priorities being small enough that the difference cannot
                    // overflow.
                    return e2.priority - e1.priority;
                }
                if (e1.procTime != e2.procTime)
                {
                    // The arguments are reversed, so the newest procTime comes first.
                    return e2.procTime.CompareTo(e1.procTime);
                }
                return 0;
            }
        }

        /// <summary>
        /// Stores a formatted headline XmlDocument in the DAL.
        /// </summary>
        internal class StoreHeadlineDoc : FSharpFunc<XmlDocument, Unit>
        {
            public DataAccessLayer dal { get; set; }
            internal StoreHeadlineDoc(DataAccessLayer dal)
            {
                this.dal = dal;
            }

            public override Unit Invoke(XmlDocument e)
            {
                dal.Store(e);
                // Unit is represented as null.
                return null;
            }
        }

        /// <summary>
        /// This function enriches the HeadlinesInfo to become a new XmlDocument.
        /// </summary>
        [Serializable]
        internal class FormatHeadlineDoc : OptimizedClosures.FSharpFunc<int, HeadlineInfo, XmlDocument>
        {
            internal FormatHeadlineDoc()
            {
            }

            public override XmlDocument Invoke(int index, HeadlineInfo hln)
            {
                // The index is the headline's zero-based position after sorting and removing
                // duplicates, and it becomes the record's key.
                return formatNewHeadlineRec<int>(index, hln);
            }
        }

        [Serializable]
        internal class HeadlineTextKey : FSharpFunc<HeadlineInfo, string>
        {
            internal HeadlineTextKey()
            {
            }

            /// <summary>
            /// Used by DistinctBy, so only the first headline with a given text is kept, which is
            /// the highest-ranked one after sorting.
            /// </summary>
            public override string Invoke(HeadlineInfo hi)
            {
                return hi.text;
            }
        }

        /// <summary>
        /// Takes a HeadlineInfo and returns it's DateTime of expiration for easy use with min.
        /// This should ensure we wake up at the earliest required possible.
        /// </summary>
        [Serializable]
        internal class HeadlineExpiration : FSharpFunc<HeadlineInfo, DateTime>
        {
            internal HeadlineExpiration()
            {
            }

            public override DateTime Invoke(HeadlineInfo e)
            {
                return e.expTime;
            }
        }

        /// <summary>
        /// Separates marine headline infos from all other headline infos for separate storage.
        /// </summary>
        [Serializable]
        internal class IsMarineHeadline : FSharpFunc<HeadlineInfo, bool>
        {
            internal IsMarineHeadline()
            {
            }

            public override bool Invoke(HeadlineInfo hln)
            {
                return string.Equals(hln.hlnType, "MarineHeadline");
            }
        }

        /// <summary>
        /// Enqueues the headline job on the processor of the given job context.
        /// </summary>
        [Serializable]
        internal class EnqueueHeadlineJob : FSharpFunc<JobContext, Unit>
        {
            internal EnqueueHeadlineJob()
            {
            }

            public override Unit Invoke(JobContext c)
            {
                c.Processor.EnqueueJob("headlineJob", false, null);
                return null;
            }
        }
        #endregion
        #region functions

        /// <summary>
        /// Function that takes a document, assumes (correctly) that it contains an extractable
        /// headline, finds the headline's priority in the table and encapsulates the return type in an option.
        /// </summary>
        internal static FSharpOption<HeadlineInfo> convertDocToOption(HeadlineInfoTable hlt, XmlDocument doc)
        {
            var type = doc.DocumentElement.GetAttribute("type");
            var phenom = doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/ePhenom").InnerText;
            var signif = doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/eSgnfcnc").InnerText;
            var action = doc.SelectSingleNode("DerivedBEHeadline/BEHdr/bEvent/eActionCd").InnerText;
            // None when the table has no priority for this phenom/signif/action/type combination;
            // such documents are dropped. ToHeadlineInfo runs only on Some, so no other node is
            // read for an unknown headline.
            return OptionModule.Map(new ToHeadlineInfo(doc, type, phenom, signif, action), lookUpPriority(hlt, phenom, signif, action, type));
        }

        /// <summary>
        /// The configured priority of a headline of this kind, or None when the table has none.
        /// </summary>
        internal static FSharpOption<int> lookUpPriority(HeadlineInfoTable hlt, string phenom, string signif, string action, string type)
        {
            var info = hlt.GetHeadlineInfo(phenom, signif, action, type);
            return info == null ? null : FSharpOption<int>.Some(int.Parse(info.Priority));
        }

        /// <summary>
        /// Reads every derived headline in the DAL that has not expired (expired ones read as null)
        /// and has a configured priority.
        /// </summary>
        internal static FSharpList<HeadlineInfo> loadHeadlines(DataAccessLayer dal)
        {
            var hlt = new HeadlineInfoTable();
            var headlines = new List<HeadlineInfo>();
            foreach (string key in dal.GetDataKeysList("DerivedBEHeadline"))
            {
                XmlDocument doc = dal.Get("DerivedBEHeadline", key);
                FSharpOption<HeadlineInfo> hln = doc == null ? null : convertDocToOption(hlt, doc);
                if (hln != null) headlines.Add(hln.Value);
            }
            return ListModule.OfSeq(headlines);
        }

        internal static FSharpOption<DateTime> getEarliestExpiration(FSharpList<HeadlineInfo> hls)
        {
            return JobCommon.tryFindMin(SeqModule.Map(new HeadlineExpiration(), hls));
        }

        /// <summary>
        /// Wakes the job when the earliest headline expires, so that it drops out; with no headline
        /// the timer is stopped. The expiry is UTC read as it stands (see ToHeadlineInfo).
        /// </summary>
        internal static void RescheduleHeadlineJob(FSharpOption<DateTime> exp)
        {
            if (exp == null)
            {
                hlnTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            TimeSpan due = exp.Value - DateTime.UtcNow;
            hlnTimer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
        }

        private static int combineHash(int hash, int value)
        {
            // Each field's hash is mixed into the running hash; the field order here is part of
            // the hash result.
            return -1640531527 + (value + ((hash << 6) + (hash >> 2)));
        }

        private static int stringHash(string value)
        {
            return value != null ? value.GetHashCode() : 0;
        }

        internal static int hashHeadlineInfo(IEqualityComparer comp, HeadlineInfo @this, Unit unitVar0)
        {
            int result = 0;
            // vocalSeq is an XmlNode, so its hash comes from the generic comparer and not from the
            // XML content.
            result = combineHash(result, LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, @this.vocalSeq));
            result = combineHash(result, stringHash(@this.vocalCd));
            result = combineHash(result, LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, @this.procTime));
            result = combineHash(result, LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, @this.expTime));
            result = combineHash(result, stringHash(@this.text));
            result = combineHash(result, @this.priority);
            result = combineHash(result, stringHash(@this.action));
            result = combineHash(result, stringHash(@this.signif));
            result = combineHash(result, stringHash(@this.phenom));
            result = combineHash(result, stringHash(@this.hlnType));
            return result;
        }

        internal static bool equalsWithComparer(HeadlineInfo @this, HeadlineInfo that, IEqualityComparer comp, Unit unitVar0)
        {
            return string.Equals(@this.phenom, that.phenom) && (string.Equals(@this.signif, that.signif) && (string.Equals(@this.action, that.action) && (@this.priority == that.priority && (string.Equals(@this.text, that.text) && (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<DateTime>(comp, @this.expTime, that.expTime) && (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<DateTime>(comp, @this.procTime, that.procTime) && (string.Equals(@this.vocalCd, that.vocalCd) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<XmlNode>(comp, @this.vocalSeq, that.vocalSeq))))))));
        }

        internal static bool equalsHeadlineInfo(HeadlineInfo @this, HeadlineInfo obj, Unit unitVar0)
        {
            return string.Equals(@this.hlnType, obj.hlnType) && (string.Equals(@this.phenom, obj.phenom) && (string.Equals(@this.signif, obj.signif) && (string.Equals(@this.action, obj.action) && (@this.priority == obj.priority && (string.Equals(@this.text, obj.text) && (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<DateTime>(@this.expTime, obj.expTime) && (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<DateTime>(@this.procTime, obj.procTime) && (string.Equals(@this.vocalCd, obj.vocalCd) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<XmlNode>(@this.vocalSeq, obj.vocalSeq)))))))));
        }

        internal static FSharpList<HeadlineInfo> sortHeadlines(FSharpList<HeadlineInfo> hls)
        {
            // A stable sort: headlines that compare equal keep their loaded order.
            return ListModule.SortWith(new CompareHeadlines(), hls);
        }

        /// <summary>
        /// Creates a new placeholder bulletin element to store into the database.
        /// </summary>
        internal static XmlDocument formatNewHeadlineRec<a>(a index, HeadlineInfo hln)
        {
            // The root element name is the hlnType, which puts Headline and MarineHeadline records
            // under separate names for the Delete calls in processHeadlines.
            var xDoc = SELREFEN.I2.FS.XmlProcessor.createDocument(hln.hlnType);
            var rootNode = xDoc.Item2;
            var docx = xDoc.Item1;
            // The key is the position in storage order, so 0 is the top-ranked headline of its
            // group.
            var temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "key", index.ToString());
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "procTm", hln.procTime.ToString("yyyyMMddHHmmss"));
            // The pattern here has three y's, so this field is not formatted the same way as
            // procTm.
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "expiration", hln.expTime.ToString("yyyMMddHHmmss"));
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "vocalCd", hln.vocalCd);
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "text", hln.text);
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "phenomena", hln.phenom);
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "significance", hln.signif);
            temp = SELREFEN.I2.FS.XmlProcessor.appendTextElement(rootNode, "priority", hln.priority.ToString());
            // The vocal sequence is copied deeply under the new root.
            SELREFEN.I2.FS.XmlProcessor.importNodeDeepIgnore(rootNode, hln.vocalSeq);
            return docx;
        }

        /// <summary>
        /// Sorts the headlines and stores them in that order, where the head of the list is the first entry to be stored.
        /// </summary>
        internal static void formatAndStoreHlns(FSharpList<HeadlineInfo> hls, DataAccessLayer dal)
        {
            var sortedHlns = sortHeadlines(hls);
            // The order is sort, then dedupe by text, then index, so keys run 0, 1, 2 in ranked
            // order with no gaps. Everything is lazy until Iterate forces the stores in that
            // order.
            SeqModule.Iterate(new StoreHeadlineDoc(dal), SeqModule.MapIndexed(new FormatHeadlineDoc(), SeqModule.DistinctBy(new HeadlineTextKey(), sortedHlns)));
        }

        /// <summary>
        /// A wrapper function for the headline processing job in imperative functional style.
        /// I.e. it can be thought of as an impure function in which produces effects (storing headlines)
        /// and returns some data (earliest expiration date, for use with the timer).
        /// </summary>
        internal static FSharpOption<DateTime> processHeadlines()
        {
            var dal = new DataAccessLayer();
            // Headlines are loaded before the deletes run, because the deletes clear the stored
            // Headline and MarineHeadline records.
            var headlines = loadHeadlines(dal);
            // remove old
            dal.Delete("Headline");
            // If an exception happens after these deletes and before the stores finish, the stored
            // headlines are left partly or wholly empty.
            dal.Delete("MarineHeadline");
            // Partition puts the matches (marine) in Item1 and the rest in Item2. Keys restart at
            // 0 within each group.
            var partitioned = ListModule.Partition(new IsMarineHeadline(), headlines);
            var bulletins = partitioned.Item2;
            var marine = partitioned.Item1;
            formatAndStoreHlns(marine, dal);
            formatAndStoreHlns(bulletins, dal);
            // The expiry is taken from all loaded headlines, including those later dropped as
            // duplicate text, so the timer may wake earlier than any stored record expires.
            return getEarliestExpiration(headlines);
        }
        #endregion
    }
}
