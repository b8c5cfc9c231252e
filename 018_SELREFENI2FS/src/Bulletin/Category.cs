/*
 * Decides which bulletin records may be shown at a given moment and rewrites their label, text and
 * audio style for output. A record is visible while its uy time has not passed, while it is under
 * an optional cap counted from its issue time uw, and while it is not in the pause phase of an
 * optional show/pause cycle that starts at uw; canShow combines these three tests.
 * getNewActiveBulletins builds a function that keeps the showable records and then formats each
 * one. checkForCompression separately swaps in compressed text once a list reaches a size
 * threshold. getMinExpForHighCat finds the earliest moment a paused record resumes, and the nested
 * FSharpFunc classes are the closures these functions return, each holding the now or product
 * config captured when it was built.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SELREFEN.I2.FS.Bulletin
{
    public static partial class Category
    {
        /// <summary>
        /// Shared function instances, built once and handed out by the properties below.
        /// DistinctByLabelText reads Category.labelTextKey only when invoked, so the order of these
        /// initializers does not matter.
        /// </summary>
        private static readonly FSharpFunc<BCommon.BulletinRecord, Tuple<string, string>> labelTextKeyFunc = new LabelTextKey();
        private static readonly FSharpFunc<FSharpList<BCommon.BulletinRecord>, IEnumerable<BCommon.BulletinRecord>> distinctByLabelTextFunc = new DistinctByLabelText();
        private static readonly FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> filterDuplicatesFunc = new DistinctToList();

        /// <summary>
        /// Walks the show/pause cycles from minTime until it finds the one containing now. It
        /// returns Choice2Of3 with the show end when now is in a show phase, and Choice3Of3 with
        /// the pause end when now is in a pause phase. Example: issue 12:00, show 600 s, pause 300
        /// s, now 12:20. The first cycle covers 12:00–12:10 and 12:10–12:15 and misses, so minTime
        /// becomes 12:15. The second show phase runs 12:15–12:25, so the result is
        /// Choice2Of3(12:25). At now 12:27 the result is Choice3Of3(12:30).
        /// </summary>
        internal static FSharpChoice<FSharpOption<T>, DateTime, DateTime> findInterval<T>(DateTime now, BCommon.BulletinRecord br, TimeSpan showLen, TimeSpan noShowLen, DateTime issueTime, DateTime minTime)
        {
            // The loop ends only if now is not before the starting minTime and showLen plus
            // noShowLen is positive. Otherwise minTime never catches up with now. It runs once per
            // elapsed cycle, so its cost grows with the time since issue.
            while (true)
            {
                DateTime showEnd = minTime + showLen;
                DateTime noShowEnd = showEnd + noShowLen;
                // Returns Choice1Of3 with no value when there is no show interval, the record has
                // been issued, and its uy time is still ahead.
                if ((br.vh.IntervalOnSeconds == 0) && (now > issueTime) && (SELREFEN.Util.Toolbox.StringToDateTime(br.uy, "yyyyMMddHHmm", false) >= now))
                    return FSharpChoice<FSharpOption<T>, DateTime, DateTime>.NewChoice1Of3((FSharpOption<T>)null);
                // Both bounds are inclusive, so the exact show end still counts as showing.
                if ((now >= minTime) && (now <= showEnd))
                    return FSharpChoice<FSharpOption<T>, DateTime, DateTime>.NewChoice2Of3(showEnd);
                // The lower bound is exclusive because now equal to showEnd was already taken as
                // showing above.
                if ((now > showEnd) && (now <= noShowEnd))
                    return FSharpChoice<FSharpOption<T>, DateTime, DateTime>.NewChoice3Of3(noShowEnd);
                // The next cycle begins where this pause ends.
                minTime = noShowEnd;
            }
        }

        /// <summary>
        /// The display cap is the issue time uw plus MaxDisplaySeconds. A zero or negative value
        /// means no cap and yields None.
        /// </summary>
        internal static FSharpOption<DateTime> getMaxDisplayTime(BCommon.BulletinRecord br)
        {
            DateTime time = SELREFEN.Util.Toolbox.StringToDateTime(br.uw, "yyyyMMddHHmm", false);
            return (br.vh.MaxDisplaySeconds > 0)
                ? FSharpOption<DateTime>.Some(time.AddSeconds(br.vh.MaxDisplaySeconds))
                : (FSharpOption<DateTime>)null;
        }

        /// <summary>
        /// A record with no cap is always under it. Otherwise now may equal the cap time and still
        /// pass.
        /// </summary>
        internal static bool underMaxDisplay(DateTime now, BCommon.BulletinRecord br)
        {
            FSharpOption<DateTime> maxTime = getMaxDisplayTime(br);
            return (maxTime == null) || (now <= maxTime.Value);
        }

        /// <summary>
        /// Where now falls in the record's show/pause cycle, which starts at its issue time (uw).
        /// A record with no show interval, or not yet issued, has no cycle: Choice1Of3 with no value.
        /// </summary>
        internal static FSharpChoice<FSharpOption<T>, DateTime, DateTime> inShowInterval<T>(DateTime now, BCommon.BulletinRecord br)
        {
            DateTime issueTime = SELREFEN.Util.Toolbox.StringToDateTime(br.uw, "yyyyMMddHHmm", false);
            // This guard gives findInterval its preconditions. It ensures a positive show length,
            // and ensures now is not before issueTime, which is where the cycle search starts.
            if ((br.vh.IntervalOnSeconds <= 0) || (now < issueTime))
                return FSharpChoice<FSharpOption<T>, DateTime, DateTime>.NewChoice1Of3((FSharpOption<T>)null);
            // The issue time serves both as the cycle origin and as the first cycle's start.
            return findInterval<T>(now, br, TimeSpan.FromSeconds(br.vh.IntervalOnSeconds), TimeSpan.FromSeconds(br.vh.IntervalOffSeconds), issueTime, issueTime);
        }

        /// <summary>
        /// A record can be shown when three tests all pass: its uy time is at or after now, it is
        /// not in a pause phase, and it is under its display cap. A record issued after now gets
        /// Choice1Of3 from inShowInterval, so this method does not exclude it for that reason.
        /// </summary>
        internal static bool canShow(DateTime now, BCommon.BulletinRecord br)
        {
            return (SELREFEN.Util.Toolbox.StringToDateTime(br.uy, "yyyyMMddHHmm", false) >= now) &&
                (!(inShowInterval<object>(now, br) is FSharpChoice<FSharpOption<object>, DateTime, DateTime>.Choice3Of3) &&
                underMaxDisplay(now, br));
        }

        /// <summary>
        /// Returns the record unchanged when CompressedText is null or empty. Otherwise it copies
        /// the record with CompressedText in the text slot and CompressedAudioStyle in the
        /// audio-style slot, leaving every other field as it was.
        /// </summary>
        internal static BCommon.BulletinRecord setCmprAttribs(BCommon.BulletinRecord br)
        {
            return string.IsNullOrEmpty(br.vh.CompressedText)
                ? br
                : new BCommon.BulletinRecord(br.us, br.ut, br.uu, br.uw, br.ux, br.uy, br.uz, br.va, br.vb, br.vc, br.vd, br.vh.CompressedText, br.vh.CompressedAudioStyle, br.vg, br.vh, br.vj, br.vk, br.vl);
        }

        internal static FSharpList<BCommon.BulletinRecord> checkForCompression(SELREFEN.I2.PlaylistManagement.ProductConfig productCfg, FSharpList<BCommon.BulletinRecord> newActiveBulletins)
        {
            int len = newActiveBulletins.Length;
            // Compression applies to the whole list or to none of it. A list whose length reaches
            // CompressThreshold maps every record, and a shorter list is returned as given.
            return (len >= BCommon.bulletinInfo.CompressThreshold)
                ? ListModule.Map<BCommon.BulletinRecord, BCommon.BulletinRecord>((FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord>)new CompressAndSubstitute(productCfg), newActiveBulletins)
                : newActiveBulletins;
        }

        /// <summary>
        /// Builds a function over a sequence of records. It keeps only the records currently in a
        /// pause phase, takes the time each one resumes showing, and passes those times to
        /// JobCommon.tryFindMin. Records that are showing, or that have no cycle, add no time.
        /// </summary>
        internal static FSharpFunc<IEnumerable<BCommon.BulletinRecord>, FSharpOption<DateTime>> getMinExpForHighCat(DateTime now)
        {
            FSharpFunc<BCommon.BulletinRecord, FSharpOption<DateTime>> chooser = new NextShowTimeChooser(now);
            FSharpFunc<IEnumerable<BCommon.BulletinRecord>, IEnumerable<DateTime>> f = new ChooseNextShowTimes(chooser);
            return new MinNextShowTime(f);
        }

        /// <summary>
        /// Builds a function that first filters a list with canShow at the given now, then formats
        /// the surviving records with the product config.
        /// </summary>
        internal static FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> getNewActiveBulletins(DateTime now, SELREFEN.I2.PlaylistManagement.ProductConfig productCfg)
        {
            FSharpFunc<BCommon.BulletinRecord, bool> predicate = new CanShowPredicate(now);
            FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> f = new FilterActive(predicate);
            FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord> mapping = new FormatRecord(productCfg);
            FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> g = new MapRecords(mapping);
            // The filter runs before the map, so only records that can show are formatted.
            return new ComposeFilterMap(f, g);
        }

        /// <summary>
        /// Removes records that repeat an earlier record's label and text, keeping the first
        /// occurrence of each key and preserving list order. The key is compared as it stands when
        /// called, so formatted and unformatted records may match differently.
        /// </summary>
        public static FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> filterDuplicates
        {
            get { return filterDuplicatesFunc; }
        }

        internal static FSharpFunc<FSharpList<BCommon.BulletinRecord>, IEnumerable<BCommon.BulletinRecord>> distinctByLabelText
        {
            get { return distinctByLabelTextFunc; }
        }

        internal static FSharpFunc<BCommon.BulletinRecord, Tuple<string, string>> labelTextKey
        {
            get { return labelTextKeyFunc; }
        }

        /// <summary>
        /// Gives the whole seconds left until expTime, truncated by the int cast. For example, 10.9
        /// s ahead gives 10. An absent expTime, or one at or before now, gives None.
        /// </summary>
        public static FSharpOption<int> getPlayDuration(FSharpOption<DateTime> expTime, DateTime now)
        {
            return ((expTime != null) && (expTime.Value > now))
                ? FSharpOption<int>.Some((int)(expTime.Value - now).TotalSeconds)
                : (FSharpOption<int>)null;
        }

        /// <summary>
        /// Closure for checkForCompression. It applies the compressed text and audio style when
        /// present, then runs macro substitution on the resulting text.
        /// </summary>
        internal class CompressAndSubstitute : FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord>
        {
            public SELREFEN.I2.PlaylistManagement.ProductConfig productCfg;

            internal CompressAndSubstitute(SELREFEN.I2.PlaylistManagement.ProductConfig productCfg)
            {
                this.productCfg = productCfg;
            }

            public override BCommon.BulletinRecord Invoke(BCommon.BulletinRecord br)
            {
                BCommon.BulletinRecord br1 = Category.setCmprAttribs(br);
                // Substitution runs on br1, so it sees the compressed text when there is any and
                // the existing text otherwise.
                string text = Formatting.macroSub(br1, productCfg);
                return new BCommon.BulletinRecord(br1.us, br1.ut, br1.uu, br1.uw, br1.ux, br1.uy, br1.uz, br1.va, br1.vb, br1.vc, br1.vd, text, br1.vf, br1.vg, br1.vh, br1.vj, br1.vk, br1.vl);
            }
        }

        /// <summary>
        /// Chooser that yields the pause-end time only for a record in a pause phase at the
        /// captured now, and None in every other case.
        /// </summary>
        [Serializable]
        internal class NextShowTimeChooser : FSharpFunc<BCommon.BulletinRecord, FSharpOption<DateTime>>
        {
            public DateTime now;

            internal NextShowTimeChooser(DateTime now)
            {
                this.now = now;
            }

            public override FSharpOption<DateTime> Invoke(BCommon.BulletinRecord br)
            {
                FSharpChoice<FSharpOption<object>, DateTime, DateTime> tmp = Category.inShowInterval<object>(now, br);
                return (tmp is FSharpChoice<FSharpOption<object>, DateTime, DateTime>.Choice3Of3)
                    ? FSharpOption<DateTime>.Some(((FSharpChoice<FSharpOption<object>, DateTime, DateTime>.Choice3Of3) tmp).Item)
                    : (FSharpOption<DateTime>)null;
            }
        }

        [Serializable]
        internal class ChooseNextShowTimes : FSharpFunc<IEnumerable<BCommon.BulletinRecord>, IEnumerable<DateTime>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<BCommon.BulletinRecord, FSharpOption<DateTime>> chooser;

            internal ChooseNextShowTimes(FSharpFunc<BCommon.BulletinRecord, FSharpOption<DateTime>> chooser)
            {
                this.chooser = chooser;
            }

            public override IEnumerable<DateTime> Invoke(IEnumerable<BCommon.BulletinRecord> source)
            {
                // Drops the records for which the chooser returns None and yields the remaining
                // times in source order.
                return SeqModule.Choose<BCommon.BulletinRecord, DateTime>(chooser, source);
            }
        }

        [Serializable]
        internal class MinNextShowTime : FSharpFunc<IEnumerable<BCommon.BulletinRecord>, FSharpOption<DateTime>>
        {
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<IEnumerable<BCommon.BulletinRecord>, IEnumerable<DateTime>> f;

            internal MinNextShowTime(FSharpFunc<IEnumerable<BCommon.BulletinRecord>, IEnumerable<DateTime>> f)
            {
                this.f = f;
            }

            public override FSharpOption<DateTime> Invoke(IEnumerable<BCommon.BulletinRecord> x)
            {
                // The record sequence is mapped to times by f before tryFindMin sees it.
                return JobCommon.tryFindMin<DateTime>(f.Invoke(x));
            }
        }

        /// <summary>
        /// Captures now so that canShow can be used as a list filter predicate.
        /// </summary>
        [Serializable]
        internal class CanShowPredicate : FSharpFunc<BCommon.BulletinRecord, bool>
        {
            public DateTime now;

            internal CanShowPredicate(DateTime now)
            {
                this.now = now;
            }

            public override bool Invoke(BCommon.BulletinRecord br)
            {
                return Category.canShow(now, br);
            }
        }

        [Serializable]
        internal class FilterActive : FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<BCommon.BulletinRecord, bool> predicate;

            internal FilterActive(FSharpFunc<BCommon.BulletinRecord, bool> predicate)
            {
                this.predicate = predicate;
            }

            public override FSharpList<BCommon.BulletinRecord> Invoke(FSharpList<BCommon.BulletinRecord> list)
            {
                // Keeps the records the predicate accepts, in their original order.
                return ListModule.Filter<BCommon.BulletinRecord>(predicate, list);
            }
        }

        /// <summary>
        /// Closure that rewrites a record for output using the product config.
        /// </summary>
        internal class FormatRecord : FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord>
        {
            public SELREFEN.I2.PlaylistManagement.ProductConfig productCfg;

            internal FormatRecord(SELREFEN.I2.PlaylistManagement.ProductConfig productCfg)
            {
                this.productCfg = productCfg;
            }

            public override BCommon.BulletinRecord Invoke(BCommon.BulletinRecord br)
            {
                // The label and text are computed from the original record, and the audio style is
                // reset to vh.AudioStyle.
                BCommon.BulletinRecord br1 = new BCommon.BulletinRecord(br.us, br.ut, br.uu, br.uw, br.ux, br.uy, br.uz, br.va, br.vb, br.vc, Formatting.getLabel(br), Formatting.getText(br), br.vh.AudioStyle, br.vg, br.vh, br.vj, br.vk, br.vl);
                // Substitution receives the intermediate record, so it sees the new label and text
                // rather than the original ones.
                string text = Formatting.macroSub(br1, productCfg);
                return new BCommon.BulletinRecord(br1.us, br1.ut, br1.uu, br1.uw, br1.ux, br1.uy, br1.uz, br1.va, br1.vb, br1.vc, br1.vd, text, br1.vf, br1.vg, br1.vh, br1.vj, br1.vk, br1.vl);
            }
        }

        [Serializable]
        internal class MapRecords : FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord> mapping;

            internal MapRecords(FSharpFunc<BCommon.BulletinRecord, BCommon.BulletinRecord> mapping)
            {
                this.mapping = mapping;
            }

            public override FSharpList<BCommon.BulletinRecord> Invoke(FSharpList<BCommon.BulletinRecord> list)
            {
                // Maps each record with the mapping and keeps list order and length.
                return ListModule.Map<BCommon.BulletinRecord, BCommon.BulletinRecord>(mapping, list);
            }
        }

        [Serializable]
        internal class ComposeFilterMap : FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> f;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> g;

            internal ComposeFilterMap(FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> f, FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> g)
            {
                this.f = f;
                this.g = g;
            }

            public override FSharpList<BCommon.BulletinRecord> Invoke(FSharpList<BCommon.BulletinRecord> x)
            {
                // Applies f first and g to its result.
                return g.Invoke(f.Invoke(x));
            }
        }

        [Serializable]
        internal class LabelTextKey : FSharpFunc<BCommon.BulletinRecord, Tuple<string, string>>
        {
            internal LabelTextKey()
            {
            }

            public override Tuple<string, string> Invoke(BCommon.BulletinRecord br)
            {
                // The key pairs the label slot vd with the text slot ve. Tuple equality compares
                // both strings, so records must match on both to count as duplicates.
                return new Tuple<string, string>(br.vd, br.ve);
            }
        }

        [Serializable]
        internal class DistinctByLabelText : FSharpFunc<FSharpList<BCommon.BulletinRecord>, IEnumerable<BCommon.BulletinRecord>>
        {
            internal DistinctByLabelText()
            {
            }

            public override IEnumerable<BCommon.BulletinRecord> Invoke(FSharpList<BCommon.BulletinRecord> source)
            {
                // DistinctBy yields the first record for each label/text key and skips later ones.
                return SeqModule.DistinctBy<BCommon.BulletinRecord, Tuple<string, string>>(Category.labelTextKey, source);
            }
        }

        [Serializable]
        internal class DistinctToList : FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>
        {
            internal DistinctToList()
            {
            }

            public override FSharpList<BCommon.BulletinRecord> Invoke(FSharpList<BCommon.BulletinRecord> x)
            {
                // Materializes the distinct sequence back into an F# list, which filterDuplicates
                // then exposes.
                return SeqModule.ToList<BCommon.BulletinRecord>(Category.distinctByLabelText.Invoke(x));
            }
        }

    }
}
