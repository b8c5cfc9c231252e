/*
 * Builds derived bulletin crawl and headline records as XML, stores them through a data access
 * layer over a fresh install tree, and then runs one named job to check what it writes back. Store
 * has to run before Run, because it makes the tree and resets the machine config that picks the
 * primary and secondary counties. Run loads both reflection job factories from the F# library and
 * adds the Data queue. All times are relative to the current UTC clock, so whether a record counts
 * as expired depends on its minute offset from now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.Jobs
{
    /// <summary>
    /// bulletinJob and headlineJob of the job library, run by name through a job processor over
    /// derived bulletin records stored in the DAL of a copy of the install tree.
    /// </summary>
    public class BulletinJobTests
    {
        /// <summary>
        /// EnqueueJobAndWait blocks until the job ends, and the finally stops the processor even
        /// when the job throws, so no worker is left running into the next test.
        /// </summary>
        private static void Run(string workRequest)
        {
            var paths = new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.I2FSharpLib.dll") };
            var processor = new JobProcessor("test");
            processor.AddJobFactory(new JobTypeFactoryReflection(paths));
            processor.AddJobFactory(new JobFuncFactoryReflection(paths));
            processor.AddJobQueue(JobQueue.Data.ToString());
            processor.Start();
            try { processor.EnqueueJobAndWait(workRequest); }
            finally { processor.Stop(); }
        }

        /// <summary>
        /// Gives minute precision only. For example, Time(-1) is one minute in the past, which
        /// makes a crawl built with expires -1 already expired when the job runs.
        /// </summary>
        private static string Time(int minutes) => DateTime.UtcNow.AddMinutes(minutes).ToString("yyyyMMddHHmm");

        /// <summary>
        /// Holds the header fields shared by both record kinds, with the end and expiry times both
        /// set expires minutes from now. It leaves bEvent open so each caller can append children
        /// and close it.
        /// </summary>
        private static string Event(string phenom, string signif, string etn, int expires) =>
            $"<procTm>{DateTime.UtcNow:yyyyMMddHHmmss}</procTm><bEvent><eETN>{etn}</eETN><eOfficeId>KFFC</eOfficeId>" +
            $"<ePhenom>{phenom}</ePhenom><eSgnfcnc>{signif}</eSgnfcnc><eActionCd>NEW</eActionCd><eDesc>{phenom}.{signif} event</eDesc>" +
            $"<eEndTmUTC>{Time(expires)}</eEndTmUTC><eExpTmUTC>{Time(expires)}</eExpTmUTC>";

        /// <summary>
        /// The derivedKey joins location, office, phenomenon, significance and ETN, giving for
        /// example GAC121_KFFC_TO_W_0001. The beRecordKey drops the location, so the tornado crawls
        /// for the two counties share KFFC_TO_W_0001. Every crawl lists both DeKalb and Fulton, was
        /// issued ten minutes ago, and splits its narrative over two bLn lines that the job must
        /// join.
        /// </summary>
        private static string Crawl(string loc, string phenom, string signif, string etn, int expires = 60, string lang = "ENG") =>
            $"<DerivedBECrawl derivedKey='{loc}_KFFC_{phenom}_{signif}_{etn}' beRecordKey='KFFC_{phenom}_{signif}_{etn}'><BEHdr>" +
            Event(phenom, signif, etn, expires) + "</bEvent>" +
            "<bLocations><bLocCd bLoc='DeKalb'>GAC089</bLocCd></bLocations><bLocations><bLocCd bLoc='Fulton'>GAC121</bLocCd></bLocations>" +
            $"</BEHdr><BEData><bIssueTmUTC>{Time(-10)}</bIssueTmUTC><bLang>{lang}</bLang><bNarrTxt><bLn>HEAVY SNOW</bLn><bLn> TONIGHT.</bLn></bNarrTxt></BEData></DerivedBECrawl>";

        /// <summary>
        /// The type attribute decides which data type the job files the headline under; the test
        /// reads Headline and MarineHeadline. The vocal code is set to the phenomenon, and bEvent
        /// is closed after bHdln.
        /// </summary>
        private static string Headline(string type, string phenom, string signif, string text) =>
            $"<DerivedBEHeadline derivedKey='GAC121_{phenom}_{signif}_{type}' type='{type}'><BEHdr>" + Event(phenom, signif, "0001", 60) +
            $"<bHdln><bHdlnTxt>{text}</bHdlnTxt><bVocHdlnCd>{phenom}</bVocHdlnCd></bHdln></bEvent></BEHdr></DerivedBEHeadline>";

        private static DataAccessLayer Store(string records)
        {
            // The shipped machine config names GAC121 the primary county and GAC089 a secondary one.
            InstallTree.Make();
            ProductConfig.ResetMachineConfig();
            var dal = new DataAccessLayer();
            var doc = new XmlDocument();
            doc.LoadXml("<Data>" + records + "</Data>");
            dal.StoreData(doc);
            return dal;
        }

        [Fact]
        public void BulletinJobStoresTheCrawlOfTheBulletinsThatMayShow()
        {
            // The GAC121 tornado crawl expires in 30 minutes, while the others take the default of
            // 60, so it is the earliest expiry checked at the end.
            DataAccessLayer dal = Store(
                Crawl("GAC121", "WS", "W", "0002") + Crawl("GAC121", "TO", "W", "0001", 30) +
                Crawl("GAC089", "TO", "W", "0001") + Crawl("GAC089", "FF", "W", "0003") +
                Crawl("GAC121", "SV", "W", "0004", -1) + Crawl("GAC121", "SV", "W", "0005", 60, "SPN"));
            Run("bulletinJob()");

            XmlDocument crawl = dal.Get("BulletinCrawls", "active");
            var bulletins = crawl.SelectNodes("BulletinCrawls/Bulletin").Cast<XmlElement>().ToList();
            // The tornado warning once (its primary location named first), then the winter storm
            // warning; not the secondary flood warning (not MultiArea), the expired or the Spanish one.
            Assert.Equal(new[] { "Tornado Warning", "WS.W event" }, bulletins.Select(b => b["Label"].InnerText));
            Assert.StartsWith("A Tornado Warning is in effect for Fulton and DeKalb Counties until ", bulletins[0]["Text"].InnerText);
            Assert.Equal("HEAVY SNOW TONIGHT.", bulletins[1]["Text"].InnerText);
            // It expires when the first of them does.
            Assert.Equal(dal.Get("DerivedBECrawl", "GAC121_KFFC_TO_W_0001").SelectSingleNode("//eExpTmUTC").InnerText + "00", crawl.DocumentElement.GetAttribute("expiration"));
        }

        [Fact]
        public void HeadlineJobStoresHeadlinesByTypeAndPriorityWithoutRepeatedText()
        {
            // Tornado and severe warnings share the text Tornado Warning, so only one of them may
            // be kept. The marine headline goes to its own data type with its own key 0.
            DataAccessLayer dal = Store(
                Headline("Headline", "WS", "W", "Winter Storm Warning") + Headline("Headline", "TO", "W", "Tornado Warning") +
                Headline("Headline", "SV", "W", "Tornado Warning") + Headline("Headline", "FG", "Y", "Dense Fog Advisory") +
                Headline("MarineHeadline", "SC", "Y", "Small Craft Advisory"));
            Run("headlineJob()");

            // The keys are sorted before comparing, so the check doesn't depend on the order
            // GetDataKeysList returns them in.
            Assert.Equal(new[] { "0", "1" }, dal.GetDataKeysList("Headline").OrderBy(k => k));
            Assert.Equal("TO", dal.Get("Headline", "0").SelectSingleNode("Headline/phenomena").InnerText);
            Assert.Equal("Winter Storm Warning", dal.Get("Headline", "1").SelectSingleNode("Headline/text").InnerText);
            Assert.Equal("Small Craft Advisory", dal.Get("MarineHeadline", "0").SelectSingleNode("MarineHeadline/text").InnerText);
        }
    }
}
