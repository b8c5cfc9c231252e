/*
 * Each test makes a fresh copy of the install tree with InstallTree.Make, which also reloads the
 * process-wide config. It then feeds XML records in one of three ways: directly to
 * StoreData.processDocument through Ingest, through a JobProcessor serving the Data and Burst
 * queues, or through the RefreshData program run under mono. Results are read back through a
 * DataAccessLayer. Expectations about counties and traffic distance come from the shipped machine
 * config that the copy carries, so changing that config changes these tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using SELREFEN.I2.FS;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Tests.I2;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.DataIngest
{
    /// <summary>
    /// Data ingest: documents through StoreData.processDocument and its data processors into the
    /// DAL of a copy of the install tree, the storeData / storePriorityData jobs, and RefreshData.
    /// The DAL keeps each record type's store open for the whole run, so the tests use keys of
    /// their own.
    /// </summary>
    public class StoreDataTests
    {
        /// <summary>
        /// Computed once when the class loads, in the same fixed-width yyyyMMddHHmmss form as
        /// procTm. Because equal-length digit strings sort like the times they spell, any stamp
        /// written later compares ordinally at or after Now.
        /// </summary>
        private static readonly string Now = DateTime.Now.ToString("yyyyMMddHHmmss");
        /// <summary>
        /// Unix seconds two hours ahead, as text for expire_time_gmt, so the forecast and
        /// observation records still lie ahead of their expiry when they are read back.
        /// </summary>
        private static readonly string Expires = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds().ToString();

        /// <summary>
        /// Wraps the records in a Data root and passes null as the second argument. The returned
        /// DataAccessLayer reads the same stores, so one kept from an earlier call also sees later
        /// ingests, as the bulletin update test relies on.
        /// </summary>
        private static DataAccessLayer Ingest(string records)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Data>" + records + "</Data>");
            StoreData.processDocument(doc, null);
            return new DataAccessLayer();
        }

        /// <summary>
        /// Yields null instead of throwing when the record is missing or the xpath matches nothing,
        /// so assertions can compare straight against null.
        /// </summary>
        private static string Text(DataAccessLayer dal, string type, string key, string xpath) =>
            dal.Get(type, key)?.SelectSingleNode(xpath)?.InnerText;

        /// <summary>
        /// The code attributes of the sequence's entry elements, in document order.
        /// </summary>
        private static IEnumerable<string> Codes(XmlNode seq) => seq.SelectNodes("entry/@code").Cast<XmlNode>().Select(c => c.Value);

        /// <summary>
        /// End and expiry are an hour ahead in UTC and the issue time is now. Each comma-separated
        /// location becomes its own bLocations element, so "GAC121,GAC089" gives two. The record
        /// key is built from office, phenomenon, significance and ETN.
        /// </summary>
        private static string Bulletin(string etn, string locations, string narrative = "<bLn>A WARNING IS IN EFFECT.</bLn>", string office = "KFFC") =>
            $"<BERecord><BEHdr><procTm>{Now}</procTm><bEvent><eETN>{etn}</eETN><eOfficeId>{office}</eOfficeId><ePhenom>TO</ePhenom><eSgnfcnc>W</eSgnfcnc>" +
            $"<eActionCd>NEW</eActionCd><eDesc>Tornado Warning</eDesc><eEndTmUTC>{DateTime.UtcNow.AddHours(1):yyyyMMddHHmm}</eEndTmUTC><eExpTmUTC>{DateTime.UtcNow.AddHours(1):yyyyMMddHHmm}</eExpTmUTC>" +
            $"<bHdln><bHdlnTxt>Tornado Warning {etn}</bHdlnTxt><bVocHdlnCd>TOW</bVocHdlnCd></bHdln></bEvent>" +
            string.Concat(locations.Split(',').Select(l => $"<bLocations><bLocCd bLoc='{l}'>{l}</bLocCd></bLocations>")) +
            $"</BEHdr><BEData><bIssueTmUTC>{DateTime.UtcNow:yyyyMMddHHmm}</bIssueTmUTC><bLang>ENG</bLang><bHdln>Tornado Warning</bHdln><bNarrTxt>{narrative}</bNarrTxt></BEData></BERecord>";

        [Fact]
        public void BulletinsGiveTheirDerivedRecordCrawlsForTheInterestLocationsAndHeadlinesForThePrimaryCounty()
        {
            InstallTree.Make();
            // The shipped machine config names GAC121 the primary county and GAC089 a secondary one.
            DataAccessLayer dal = Ingest(Bulletin("0901", "GAC121,GAC089,GAC067") + Bulletin("0902", "GAC121", office: "KWNS"));
            // The derived record is keyed office_phenomenon_significance_ETN, here KFFC_TO_W_0901.
            Assert.Equal("KFFC", Text(dal, "DerivedBERecord", "KFFC_TO_W_0901", "DerivedBERecord/BEHdr/bEvent/eOfficeId"));
            // Crawl keys prefix the location, and GAC067 gets none. The "_0901$" argument is a
            // pattern on the key's end, and the keys are sorted so their order in the store
            // doesn't matter.
            Assert.Equal(new[] { "GAC089_KFFC_TO_W_0901", "GAC121_KFFC_TO_W_0901" }, dal.GetDataKeysList("DerivedBECrawl", "_0901$").OrderBy(k => k));
            // The second bLocations element of the crawl reads GAC089, the second location given
            // in the bulletin.
            Assert.Equal("GAC089", Text(dal, "DerivedBECrawl", "GAC089_KFFC_TO_W_0901", "DerivedBECrawl/BEHdr/bLocations[2]/bLocCd"));
            Assert.Equal("Tornado Warning 0901", Text(dal, "DerivedBEHeadline", "GAC121_KFFC_TO_W_0901", "DerivedBEHeadline/BEHdr/bEvent/bHdln/bHdlnTxt"));
            // The headline's vocal sequence comes from the bulletin's bVocHdlnCd, TOW.
            Assert.Equal("TOW", Text(dal, "DerivedBEHeadline", "GAC121_KFFC_TO_W_0901", "DerivedBEHeadline/vocalSeq/entry/@code"));
            // The national office's bulletin gives nothing; an update of the event replaces what
            // the first one gave.
            Assert.Empty(dal.GetDataKeysList("DerivedBECrawl", "_0902$"));
            // The update lists only GAC089. Afterwards the GAC121 crawl and the headline, which
            // only the primary county gets, are both gone, while the earlier dal still sees the
            // new state.
            Ingest(Bulletin("0901", "GAC089"));
            Assert.Equal(new[] { "GAC089_KFFC_TO_W_0901" }, dal.GetDataKeysList("DerivedBECrawl", "_0901$"));
            Assert.Empty(dal.GetDataKeysList("DerivedBEHeadline", "_0901$"));
            // Removes the one key this test leaves behind in the crawl store.
            dal.Delete("DerivedBECrawl", "GAC089_KFFC_TO_W_0901");
        }

        [Fact]
        public void MarineBulletinsGiveTheirDaypartsForEachLocation()
        {
            InstallTree.Make();
            // The first narrative line has no leading dot and yields no daypart. Each ".NAME..."
            // line gives a Group with that name, indexed from 0. The record is keyed by location
            // and bLang: AMZ350_ENG.
            DataAccessLayer dal = Ingest(Bulletin("0903", "AMZ350", "<bLn>SYNOPSIS FIRST.</bLn><bLn>.TONIGHT...Winds 10 kt...Seas 2 ft.</bLn><bLn>.SATURDAY...Winds 15 kt.</bLn>"));
            XmlDocument marine = dal.Get("DerivedBEMarine", "AMZ350_ENG");
            Assert.Equal(new[] { "TONIGHT", "SATURDAY" }, marine.SelectNodes("//bNarrTxt/Group/Daypart").Cast<XmlNode>().Select(n => n.InnerText));
            // "Winds 10 kt...Seas 2 ft." becomes "Winds 10 kt, seas 2 ft.": each inner ellipsis
            // turns into a comma and the following word is lower-cased.
            Assert.Equal("Winds 10 kt, seas 2 ft.", marine.SelectSingleNode("//bNarrTxt/Group[@index='0']/Text").InnerText);
            Assert.Equal("Tornado Warning", marine.SelectSingleNode("DerivedBEMarine/bHdln").InnerText);
        }

        [Fact]
        public void MarineDaypartTextEndingInAnEllipsisIsStillFormatted()
        {
            InstallTree.Make();
            DataAccessLayer dal = Ingest(Bulletin("0904", "AMZ352", "<bLn>.TONIGHT...Winds 10 kt...Seas 2 ft...</bLn>"));
            // The trailing "..." is dropped without adding a period, so the text ends at "ft".
            Assert.Equal("Winds 10 kt, seas 2 ft", Text(dal, "DerivedBEMarine", "AMZ352_ENG", "//bNarrTxt/Group[@index='0']/Text"));
        }

        [Fact]
        public void DaypartRecordsGetTheIntroAndTheirVocalCodesAsVocalSequences()
        {
            string root = InstallTree.Make();
            // Written before ingesting so that the processing of the DDRecord reads this intro
            // config with code DDI.
            File.WriteAllText(Path.Combine(root, "Managed", "Config", "AudioIntroConfig.xml"), "<AudioIntroConfig><DDRecord><intro code='DDI'/></DDRecord></AudioIntroConfig>");
            DataAccessLayer dal = Ingest("<DDRecord><DDHdr><coopId>DD0001</coopId><procTm>20300101000000</procTm></DDHdr><DDData><vocalCd>D01:W24</vocalCd></DDData><DDData/></DDRecord>");
            var seqs = dal.Get("DDRecord", "DD0001").SelectNodes("DDRecord/DDData/vocalSeq").Cast<XmlNode>().ToList();
            // The intro comes first, then vocalCd "D01:W24" split at the colon.
            Assert.Equal(new[] { "DDI", "D01", "W24" }, Codes(seqs[0]));
            // A DDData without vocalCd still gets a sequence holding the intro alone.
            Assert.Equal(new[] { "DDI" }, Codes(seqs[1]));
        }

        [Fact]
        public void MoonAndOtherRecordsGetTheirProcessingTimeAndVocalSequences()
        {
            InstallTree.Make();
            DataAccessLayer dal = Ingest("<MORecord><MOHdr><coopId>MO0001</coopId></MOHdr><MOData><vocalCd>M1:M2</vocalCd></MOData></MORecord>");
            Assert.Equal(new[] { "M1", "M2" }, Codes(dal.Get("MORecord", "MO0001").SelectSingleNode("MORecord/MOData/vocalSeq")));
            // The input had no procTm, so the stored one is a stamp taken at or after Now.
            Assert.True(string.CompareOrdinal(Text(dal, "MORecord", "MO0001", "MORecord/MOHdr/procTm"), Now) >= 0);
            // ES and WM records are stamped the same way unless they carry their own time.
            Ingest("<ESRecord><ESHdr><coopId>ES0001</coopId></ESHdr></ESRecord><WMRecord><WMHdr><coopId>WM0001</coopId><procTm>20300101000000</procTm></WMHdr></WMRecord>");
            Assert.True(string.CompareOrdinal(Text(dal, "ESRecord", "ES0001", "ESRecord/ESHdr/procTm"), Now) >= 0);
            // The WM record's own 2030 time is kept, not replaced by a stamp.
            Assert.Equal("20300101000000", Text(dal, "WMRecord", "WM0001", "WMRecord/WMHdr/procTm"));
        }

        [Fact]
        public void DailyForecastRecordsGiveTheAlmanacWithTheComingMoonPhasesAndTheDerivedRecord()
        {
            InstallTree.Make();
            // locValDay uses MMddyyyy, while the almanac's date attribute uses yyyyMMdd.
            string today = DateTime.Now.ToString("MMddyyyy");
            DataAccessLayer dal = Ingest($"<DFRecord><DFHdr><coopId>DF0001</coopId><procTm>{Now}</procTm></DFHdr><DFData><locValDay>{today}</locValDay><sunrise>0630</sunrise><sunset>2030</sunset></DFData></DFRecord>");
            XmlNode almanac = dal.Get("AlmanacRecord", "DF0001").SelectSingleNode("AlmanacRecord/AlmanacData");
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), almanac.Attributes["date"].Value);
            Assert.Equal("0630", almanac.SelectSingleNode("sunrise").InnerText);
            // The four coming phases, then today's.
            var phases = almanac.SelectNodes("MoonPhases/MoonPhase/@phase").Cast<XmlNode>().Select(p => p.Value).ToList();
            Assert.Equal(5, phases.Count);
            Assert.Contains("Full Moon", phases);
            // Both the derived record and the stored original keep the day as given.
            Assert.Equal(today, Text(dal, "DerivedDFRecord", "DF0001", "DerivedDFRecord/DFData/locValDay"));
            Assert.Equal(today, Text(dal, "DFRecord", "DF0001", "DFRecord/DFData/locValDay"));
        }

        [Fact]
        public void TheFirstQuarterMoonIsTimedWithItsCorrection()
        {
            // Published: first quarter 18 Jan 2024 03:52 UT and 16 Feb 2024 15:01 UT; the
            // computed times are about a minute later (terrestrial time).
            var quarters = SELREFEN.I2.Util.MoonPhaseProcessor.CalcPhases(new DateTime(2024, 1, 10), 8).Where(p => p.Phase == 1).Select(p => p.Date).ToList();
            // From 10 January the results hold the first quarters of January and February, in that
            // order. Each is checked within a window from one minute early to three minutes late.
            Assert.InRange((quarters[0] - new DateTime(2024, 1, 18, 3, 52, 0)).TotalMinutes, -1, 3);
            Assert.InRange((quarters[1] - new DateTime(2024, 2, 16, 15, 1, 0)).TotalMinutes, -1, 3);
        }

        [Fact]
        public void ForecastsGetTheirVocalSequencesAndSunAlmanac()
        {
            InstallTree.Make();
            DataAccessLayer dal = Ingest($"<DailyForecast><metadata><location_id>FC0001</location_id><expire_time_gmt>{Expires}</expire_time_gmt></metadata><forecasts><forecast>" +
                "<fcst_valid_local>2030-06-01T07:00:00-0400</fcst_valid_local><sunrise>2030-06-01T06:26:00-0400</sunrise>" +
                "<day><fcst_valid_local>2030-06-01T07:00:00-0400</fcst_valid_local><vocal_key>D01:W24</vocal_key></day><night><vocal_key>N01</vocal_key></night></forecast></forecasts></DailyForecast>");
            // The night has no valid time, so only the day gets its vocal sequence.
            XmlNodeList vocals = dal.Get("DailyForecast", "FC0001").SelectNodes("DailyForecast/forecasts/forecast/vocalLocal");
            XmlNode vocal = Assert.Single(vocals.Cast<XmlNode>());
            // Both attributes come from the day's valid local time 2030-06-01T07:00:00: the day as
            // 06012030 and the time as 070000.
            Assert.Equal("06012030", vocal.Attributes["locValDay"].Value);
            Assert.Equal("070000", vocal.Attributes["locValTm"].Value);
            Assert.Equal(new[] { "D01", "W24" }, Codes(vocal.SelectSingleNode("vocalSeq")));
            // The sun almanac is keyed by location id, with one AlmanacData per date, and it keeps
            // the sunrise string exactly as it came.
            Assert.Equal("2030-06-01T06:26:00-0400", Text(dal, "SunAlmanac", "FC0001", "SunAlmanac/AlmanacData[@date='20300601']/sunrise"));
        }

        [Fact]
        public void ObservationsKeepTheDaysLowAndHighInTheActuals()
        {
            InstallTree.Make();
            DataAccessLayer dal = null;
            // Four observations for the same place and day with temperatures 70, 60, 75 and 65.
            // The last one is 65, yet the actuals report 60 and 75, so the low and high build up
            // over ingests rather than coming from the latest observation.
            foreach (string temp in new[] { "70", "60", "75", "65" })
            {
                dal = Ingest($"<CurrentObservations><metadata><location_id>OB0001</location_id><expire_time_gmt>{Expires}</expire_time_gmt></metadata><observation>" +
                    $"<obs_time_local>2030-06-01T14:00:00-0400</obs_time_local><imperial><temp>{temp}</temp></imperial><vocal_key>OB1</vocal_key></observation></CurrentObservations>");
            }
            Assert.Equal(new[] { "OB1" }, Codes(dal.Get("CurrentObservations", "OB0001").SelectSingleNode("CurrentObservations/vocalSeq")));
            // Keyed by location id and the MMddyyyy day of obs_time_local: OB0001-06012030.
            XmlNode actuals = dal.Get("DerivedActualsRecord", "OB0001-06012030").SelectSingleNode("DerivedActualsRecord");
            Assert.Equal("60", actuals.SelectSingleNode("ACData/ACloTmpF").InnerText);
            Assert.Equal("75", actuals.SelectSingleNode("ACData/AChiTmpF").InnerText);
            Assert.Equal("20300601", actuals.SelectSingleNode("ACHdr/ACobsDt").InnerText);
        }

        [Fact]
        public void TrafficIncidentsNearestThePrimaryLocationReplaceTheStoredOnes()
        {
            InstallTree.Make();
            var dal = new DataAccessLayer();
            var stale = new XmlDocument();
            // A stale incident stored under index 5 before the ingest; its key is gone afterwards,
            // so the ingest replaces the stored set.
            stale.LoadXml("<DerivedTNRecord><incident><incident_id>old</incident_id><index>5</index></incident></DerivedTNRecord>");
            dal.Store(stale);
            long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The shipped machine config puts the primary location at 33N 84W; 34N is out of reach.
            string incidents = string.Concat(new[] { "33.05", "33.01", "34.00", "33.10" }.Select((lat, i) =>
                $"<incident><incident_id>I{i}</incident_id><type>1</type><svrty>4</svrty><event_cd>401</event_cd><lat>{lat}</lat><lon>-84.0</lon><short_desc>Crash {i}</short_desc><start_time_gmt>{start}</start_time_gmt></incident>"));
            Ingest("<TNRecord><incidents>" + incidents + "</incidents></TNRecord>");
            Assert.Equal(new[] { "0", "1", "2" }, dal.GetDataKeysList("DerivedTNRecord").OrderBy(k => k));
            Assert.Equal(new[] { "I1", "I0", "I3" }, new[] { "0", "1", "2" }.Select(k => Text(dal, "DerivedTNRecord", k, "DerivedTNRecord/incident/incident_id")));
        }

        [Fact]
        public void ATrafficIncidentWithADecimalEventCodeIsKeptByTheDefaultsOfAMissingTrafficConfig()
        {
            // Without TrafficConfig.xml the processor falls back on its defaults, and an incident
            // with the decimal event code 401.1 is still stored, under key 0.
            File.Delete(Path.Combine(InstallTree.Make(), "Managed", "Config", "TrafficConfig.xml"));
            Ingest("<TNRecord><incidents><incident><incident_id>D0</incident_id><type>1</type><svrty>4</svrty><event_cd>401.1</event_cd><lat>33.05</lat><lon>-84.0</lon>" +
                $"<short_desc>Crash</short_desc><start_time_gmt>{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}</start_time_gmt></incident></incidents></TNRecord>");
            Assert.Equal("D0", Text(new DataAccessLayer(), "DerivedTNRecord", "0", "DerivedTNRecord/incident/incident_id"));
        }

        [Fact]
        public void StormsJoinTheHurricaneTrackerAndOtherDataIsStoredAsItComes()
        {
            InstallTree.Make();
            DataAccessLayer dal = Ingest("<HTRecord><HTHdr><HTStrmId HTStrmNm='Hurricane Ana'>AL012030</HTStrmId></HTHdr></HTRecord>" +
                "<HTRecord><HTHdr><HTStrmId HTStrmNm='Post-Tropical Cyclone Bob'>AL022030</HTStrmId></HTHdr></HTRecord>");
            // The hurricane joins the tracker at index 0, while the post-tropical cyclone is not
            // added.
            Assert.Equal("0", Text(dal, "DerivedHTRecord", "AL012030", "DerivedHTRecord/index"));
            Assert.Null(dal.Get("DerivedHTRecord", "AL022030"));
            Ingest("<AirQuality><metadata><location_id>AQ0001</location_id></metadata><airQualityIndex>120</airQualityIndex></AirQuality>");
            // An index of 120 maps to the category "Unhealthy for Sensitive Groups".
            Assert.Equal("Unhealthy for Sensitive Groups", Text(dal, "AirQuality", "AQ0001", "AirQuality/airQualityCategory"));
            Ingest($"<IDRecord><IDHdr><coopId>ID0001</coopId><procTm>{Now}</procTm></IDHdr></IDRecord>");
            // An ID record with its own procTm is stored with that time unchanged.
            Assert.Equal(Now, Text(dal, "IDRecord", "ID0001", "IDRecord/IDHdr/procTm"));
        }

        /// <summary>
        /// Job functions and types are found by reflection in the F# library of the build. Only the
        /// named queues are served, and callers stop the processor in a finally block so its queues
        /// don't outlive the test.
        /// </summary>
        private static JobProcessor Processor(params JobQueue[] queues)
        {
            var paths = new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.I2FSharpLib.dll") };
            var processor = new JobProcessor("test");
            processor.AddJobFactory(new JobFuncFactoryReflection(paths));
            processor.AddJobFactory(new JobTypeFactoryReflection(paths));
            foreach (JobQueue queue in queues) processor.AddJobQueue(queue.ToString());
            processor.Start();
            return processor;
        }

        [Fact]
        public void StoreDataTakesBothRequestFormsAndRejectsMalformedFilesWithoutStoppingTheQueue()
        {
            string root = InstallTree.Make();
            string bad = Path.Combine(root, "bad.xml"), good = Path.Combine(root, "good.xml");
            File.WriteAllText(bad, "<Data><DDRecord>");
            File.WriteAllText(good, "<Data><DDRecord><DDHdr><coopId>DD0002</coopId></DDHdr></DDRecord><ESRecord><ESHdr><coopId>ES0002</coopId></ESHdr></ESRecord></Data>");
            JobProcessor processor = Processor(JobQueue.Data);
            try
            {
                // The malformed file makes the job fail and the error reaches the caller. The good
                // file, enqueued next on the same queue, shows the queue still runs, and it uses
                // the other request form, with filename= and datatype=.
                Assert.ThrowsAny<Exception>(() => processor.EnqueueJobAndWait("storeData(File=" + bad + ")"));
                processor.EnqueueJobAndWait("storeData(filename=" + good + ", datatype=DDRecord)");
            }
            finally { processor.Stop(); }
            var dal = new DataAccessLayer();
            // The ES record is stored as well, even though the request named only DDRecord.
            Assert.NotNull(dal.Get("DDRecord", "DD0002"));
            Assert.NotNull(dal.Get("ESRecord", "ES0002"));
        }

        [Fact]
        public void PriorityDataIsStoredAndQueuesTheHeadlineJob()
        {
            string root = InstallTree.Make();
            string file = Path.Combine(root, "bulletin.xml");
            File.WriteAllText(file, "<Data>" + Bulletin("0904", "GAC121") + "</Data>");
            var dal = new DataAccessLayer();
            JobProcessor processor = Processor(JobQueue.Burst, JobQueue.Data);
            try
            {
                processor.EnqueueJobAndWait("storePriorityData(File=" + file + ")");
                // The derived headline exists as soon as the priority job returns. The Headline
                // record comes from a job it queues, which runs separately, so the loop polls
                // every 200 ms for up to 20 seconds.
                Assert.NotNull(dal.Get("DerivedBEHeadline", "GAC121_KFFC_TO_W_0904"));
                // The headline job it queued makes the headline of it.
                var watch = Stopwatch.StartNew();
                while (!dal.GetDataKeysList("Headline").Any(k => Text(dal, "Headline", k, "Headline/text") == "Tornado Warning 0904") && watch.Elapsed.TotalSeconds < 20)
                {
                    Thread.Sleep(200);
                }
                Assert.Contains(dal.GetDataKeysList("Headline"), k => Text(dal, "Headline", k, "Headline/text") == "Tornado Warning 0904");
            }
            finally
            {
                processor.Stop();
                // Clears the whole types this test filled, so their stores hold nothing from it
                // for later tests.
                dal.Delete("DerivedBEHeadline");
                dal.Delete("DerivedBECrawl");
                dal.Delete("Headline");
            }
        }

        /// <summary>
        /// Standard input is closed at once so the program cannot wait on it. Output is read to the
        /// end before WaitForExit, so a full output pipe cannot stall the child while the test
        /// waits for it.
        /// </summary>
        private static string RefreshData(string root, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallTree.Programs, "RefreshData.exe") + "\" " + args)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void RefreshDataRestampsStoredRecords()
        {
            // No other test stores hourly (DH) records, so RefreshData opens the store this test
            // writes to.
            string root = InstallTree.Make();
            var dal = new DataAccessLayer();
            var doc = new XmlDocument();
            doc.LoadXml("<DHRecord><DHHdr><coopId>72227016</coopId><procTm>20200101000000</procTm></DHHdr><DHData><locValDay>old</locValDay></DHData><DHData><locValDay>old</locValDay></DHData></DHRecord>");
            // Runs once for a single type and key and once for /all. The record is stored again
            // each pass with its 2020 stamp and "old" days, so each run has something to restamp.
            foreach (string args in new[] { "DHRecord 72227016", "/all" })
            {
                dal.Store(doc);
                // View times are taken before and after the run because the hour can change
                // meanwhile. Each restamped day must match one of the two, the first DHData
                // HourPlusZero and the second HourPlusOne.
                IDictionary<string, string> before = DataViewTimes.BuildDataViewTimes();
                RefreshData(root, args);
                IDictionary<string, string> after = DataViewTimes.BuildDataViewTimes();
                XmlDocument stored = dal.Get("DHRecord", "72227016");
                Assert.True(string.CompareOrdinal(stored.SelectSingleNode("DHRecord/DHHdr/procTm").InnerText, Now) >= 0);
                var days = stored.SelectNodes("DHRecord/DHData/locValDay").Cast<XmlNode>().Select(n => n.InnerText).ToList();
                Assert.Contains(days[0], new[] { before["HourPlusZero"], after["HourPlusZero"] });
                Assert.Contains(days[1], new[] { before["HourPlusOne"], after["HourPlusOne"] });
            }
        }
    }
}
