namespace SELREFEN.I2.FS.Bulletin
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Xml;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using SELREFEN.I2.Bulletin;
    using SELREFEN.I2.JobFactory;
    using SELREFEN.Util.JobProcessor;
    using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class CurrentBulletins
    {
        internal static BCommon.BulletinRecord getDerivedFields(XmlDocument doc)
        {
            // SelectSingleNode returns null for a missing path, so any absent element throws here.
            // Every path read below is required.
            string innerText = doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eETN").InnerText;
            string str2 = doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eOfficeId").InnerText;
            string str3 = doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/ePhenom").InnerText;
            string str4 = doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eSgnfcnc").InnerText;
            string str5 = doc.SelectSingleNode("DerivedBECrawl/BEData/bNarrTxt").InnerText;
            string str6 = "";
            string str7 = "";
            string str8 = "";
            string str9 = "";
            string str10 = "";
            string str11 = "";
            string str12 = "";
            string str13 = "";
            string str14 = "";
            string str15 = "";
            string str16 = "";
            string str17 = "";
            int minusOne = -1;
            // Placeholder built only so that its default vh can be passed on at line 42.
            BCommon.BulletinRecord emptyBulletinRecord = new BCommon.BulletinRecord(str6, str7, str8, str9, str10, str11, str12, str13, str14, str15, str16, str17, minusOne, null, default(BulletinInfo), "", "", "");
            string str18 = doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eActionCd").InnerText;
            // Key joined from ETN, office, phenomenon and significance with no separator. For
            // example "0012" + "KXYZ" + "TO" + "W" gives "0012KXYZTOW".
            string message = ((innerText + str2) + str3) + str4;
           
            // Significance (str4) is passed before phenomenon (str3), the reverse of their order
            // in message. Only vh is taken from the placeholder record.
            return new BCommon.BulletinRecord(doc.DocumentElement.GetAttribute("derivedKey"), doc.DocumentElement.GetAttribute("beRecordKey"), doc.SelectSingleNode("DerivedBECrawl/BEHdr/procTm").InnerText, doc.SelectSingleNode("DerivedBECrawl/BEData/bIssueTmUTC").InnerText, doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eEndTmUTC").InnerText, doc.SelectSingleNode("DerivedBECrawl/BEHdr/bEvent/eExpTmUTC").InnerText, innerText, str2, str4, str3, "", "", -1, doc, emptyBulletinRecord.vh, str18, message, str5);
        }

        internal static FSharpOption<BCommon.BulletinRecord> getRecordFields(XmlDocument doc, bool isPrimary)
        {
            // Ordinal, case-sensitive match. Bulletins that are not "ENG" give None and are
            // dropped by the caller's Choose.
            if (string.Equals(doc.SelectSingleNode("DerivedBECrawl/BEData/bLang").InnerText, "ENG"))
            {
                BCommon.BulletinRecord derivedFields = getDerivedFields(doc);
                return genBulletinRecord(derivedFields, BCommon.bulletinInfo.GetBulletinInfo(derivedFields.vc, derivedFields.vb, derivedFields.vj), isPrimary);
            }
            return null;
        }

        internal static FSharpFunc<IEnumerable<string>, Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>> separateCurrAddsRemoves(bool isPrimary)
        {
            // Looks up each key and drops those with no record, then keeps the first record for
            // each vk. Item1 holds records whose action code is not RemoveActionCd (additions) and
            // Item2 holds the removals.
            return FSharpFunc<IEnumerable<string>, Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>>.FromConverter(seqStr => ListModule.Partition(FSharpFunc<BCommon.BulletinRecord, bool>.FromConverter(br => !string.Equals(br.vj, BCommon.bulletinInfo.RemoveActionCd)), SeqModule.ToList<BCommon.BulletinRecord>(SeqModule.DistinctBy(FSharpFunc<BCommon.BulletinRecord, string>.FromConverter(bk => bk.vk), SeqModule.Choose(FSharpFunc<string, FSharpOption<BCommon.BulletinRecord>>.FromConverter(bkey => getDerivedCrawlFromDal(isPrimary, bkey)), seqStr)))));
        }

        internal static Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> getSecondaryAddsRemoves(PlaylistManagement.ProductConfig productCfg)
        {
            bool isPrimary = false;
            // A null from FindKey concatenates as "". RemoveEmptyEntries drops the blanks left by
            // an empty list or by stray commas.
            string[] strArray = (productCfg.FindKey("secondaryCounties") + "," + productCfg.FindKey("secondaryZones")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return readCurrentBulletins(isPrimary, JobCommon.filterNullAndEmpty(strArray));
        }

        internal static Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> getPrimaryAddsRemoves(PlaylistManagement.ProductConfig productCfg)
        {
            bool isPrimary = true;
            string[] strArray = (productCfg.FindKey("primaryCounty") + "," + productCfg.FindKey("primaryZone")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return readCurrentBulletins(isPrimary, JobCommon.filterNullAndEmpty(strArray));
        }

        /// <summary>
        /// The current bulletins of these locations: the DerivedBECrawl records whose keys start
        /// with a location code and '_'.
        /// </summary>
        internal static Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> readCurrentBulletins(bool isPrimary, IEnumerable<string> locations)
        {
            IEnumerable<string> keys = locations.SelectMany(loc => BCommon.Dal.GetDataKeysList("DerivedBECrawl", "^" + Regex.Escape(loc.Trim()) + "_"));
            return separateCurrAddsRemoves(isPrimary).Invoke(keys.ToList());
        }

        /// <summary>
        /// None when the record has expired (it reads as null) or is not shown (see getRecordFields).
        /// </summary>
        internal static FSharpOption<BCommon.BulletinRecord> getDerivedCrawlFromDal(bool isPrimary, string bkey)
        {
            XmlDocument doc = BCommon.Dal.Get("DerivedBECrawl", bkey);
            return (doc == null) ? null : getRecordFields(doc, isPrimary);
        }

        /// <summary>
        /// Gives the record its settings. A bulletin with no settings or not enabled is not shown,
        /// nor one of a secondary location unless its settings are for several areas (MultiArea).
        /// </summary>
        internal static FSharpOption<BCommon.BulletinRecord> genBulletinRecord(BCommon.BulletinRecord br, BulletinInfo info, bool isPrimary)
        {
            if ((info == null) || !info.Enabled || !(isPrimary || info.MultiArea))
                return null;
            return FSharpOption<BCommon.BulletinRecord>.Some(new BCommon.BulletinRecord(br.us, br.ut, br.uu, br.uw, br.ux, br.uy, br.uz, br.va, br.vb, br.vc, br.vd, br.ve, br.vf, br.vg, info, br.vj, br.vk, br.vl));
        }

        /// <summary>
        /// The next time the crawl changes: the earliest expiration, end of display, end of a show
        /// window or end of a pause (getMinExpForHighCat) of the records after now.
        /// </summary>
        internal static FSharpOption<DateTime> getNextRun(DateTime now, FSharpList<BCommon.BulletinRecord> records)
        {
            var times = new List<DateTime>();
            foreach (BCommon.BulletinRecord br in records)
            {
                times.Add(SELREFEN.Util.Toolbox.StringToDateTime(br.uy, "yyyyMMddHHmm", false));
                FSharpOption<DateTime> maxTime = Category.getMaxDisplayTime(br);
                if (maxTime != null) times.Add(maxTime.Value);
                var interval = Category.inShowInterval<object>(now, br) as FSharpChoice<FSharpOption<object>, DateTime, DateTime>.Choice2Of3;
                if (interval != null) times.Add(interval.Item);
            }
            FSharpOption<DateTime> pauseEnd = Category.getMinExpForHighCat(now).Invoke(records);
            if (pauseEnd != null) times.Add(pauseEnd.Value);
            return JobCommon.tryFindMin(times.Where(t => t > now));
        }

        /// <summary>
        /// The context of the startup run; the timer enqueues the next run through its processor.
        /// </summary>
        internal static JobContext startupContext;

        internal static readonly Timer bulletinTimer = new Timer(state => startupContext.Processor.EnqueueJob("bulletinJob"));

        /// <summary>
        /// Builds the bulletin crawl: the current bulletins of the primary and secondary locations
        /// that may show now, formatted, without duplicates, highest priority first, compressed
        /// when there are many, stored as the BulletinCrawls record "active" that expires when the
        /// crawl next changes. The startup run also wakes the job at that time.
        /// </summary>
        [JobFactory("bulletinJob", JobQueue.Data)]
        [JobFactorySummary("Bulletin Job", "Build and store the bulletin crawl from the current bulletins.")]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public static XmlDocument bulletinJob(JobContext context,
            [JobFuncParameter("True for the run at startup, which times the later runs.", false)] bool startup)
        {
            if (startup) startupContext = context;
            // The bulletin times are UTC strings read as they stand, so they compare with UtcNow.
            DateTime now = DateTime.UtcNow;
            PlaylistManagement.ProductConfig productCfg = PlaylistManagement.ProductConfig.LoadConfig(new string[0], null, BCommon.Dal);
            // Removals (Item2) are left out of the crawl. One record for each event: a primary
            // location's before a secondary one's.
            FSharpList<BCommon.BulletinRecord> current = SeqModule.ToList(SeqModule.DistinctBy(FSharpFunc<BCommon.BulletinRecord, string>.FromConverter(br => br.vk), ListModule.Append(getPrimaryAddsRemoves(productCfg).Item1, getSecondaryAddsRemoves(productCfg).Item1)));
            FSharpList<BCommon.BulletinRecord> active = Category.filterDuplicates.Invoke(Category.getNewActiveBulletins(now, productCfg).Invoke(current));
            active = Category.checkForCompression(productCfg, ListModule.OfSeq(active.OrderByDescending(br => br.vh.Priority)));
            FSharpOption<DateTime> nextRun = getNextRun(now, current);
            XmlDocument doc = Formatting.formatBulletinCrawls(active, (nextRun == null) ? DateTime.MaxValue : nextRun.Value);
            BCommon.Dal.Store(doc);
            if (startupContext != null)
                bulletinTimer.Change((nextRun == null) ? Timeout.InfiniteTimeSpan : nextRun.Value - now, Timeout.InfiniteTimeSpan);
            return doc;
        }
    }
}
