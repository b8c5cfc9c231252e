namespace SELREFEN.I2.FS.Bulletin
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Xml;
    using SELREFEN.I2.Bulletin;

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
                return genBulletinRecord(derivedFields, BCommon.bullCfg.GetBulletinInfo(derivedFields.vc, derivedFields.vb, derivedFields.vj), isPrimary);
            }
            return null;
        }

        internal static FSharpFunc<IEnumerable<string>, Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>> separateCurrAddsRemoves(bool isPrimary)
        {
            // Looks up each key and drops those with no record, then keeps the first record for
            // each vk. Item1 holds records whose action code is not RemoveActionCd (additions) and
            // Item2 holds the removals.
            return FSharpFunc<IEnumerable<string>, Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>>>.FromConverter(seqStr => ListModule.Partition(FSharpFunc<BCommon.BulletinRecord, bool>.FromConverter(br => !string.Equals(br.vj, BCommon.bullCfg.RemoveActionCd)), SeqModule.ToList<BCommon.BulletinRecord>(SeqModule.DistinctBy(FSharpFunc<BCommon.BulletinRecord, string>.FromConverter(bk => bk.vk), SeqModule.Choose(FSharpFunc<string, FSharpOption<BCommon.BulletinRecord>>.FromConverter(bkey => getDerivedCrawlFromDal(isPrimary, bkey)), seqStr)))));
        }

        internal static Tuple<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> getSecondaryAddsRemoves(PlaylistManagement.ProductConfig productCfg)
        {
            bool isPrimary = false;
            // A null from FindKey concatenates as "". RemoveEmptyEntries drops the blanks left by
            // an empty list or by stray commas.
            string[] strArray = (productCfg.FindKey("secondaryCounties") + "," + productCfg.FindKey("secondaryZones")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return readCurrentBulletins(isPrimary, JobCommon.filterNullAndEmpty(strArray));
        }
    }
}
