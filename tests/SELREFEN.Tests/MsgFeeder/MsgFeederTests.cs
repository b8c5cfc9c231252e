/*
 * Tests MsgFeeder in two ways. In process, it loads the shipped interest list and builds Atom
 * feeds from XML files with SELREFENSyndicationFeed. As a mono process, it answers HTTP on port
 * 8000. Root must run first wherever the interest list is used, because it makes the tree and
 * loads the list. Alert builds the BERecord fields that the filters check. Write sets file
 * modification times, and the watch test counts entries in Config/WatchEvents.xml as it serves
 * watches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Xml;
using SELREFEN.I2.MsgFeeder;
using SELREFEN.I2.Util;
using SELREFEN.Tests.I2;
using SELREFEN.Tests.Messages;
using Xunit;

namespace SELREFEN.Tests.MsgFeeder
{
    /// <summary>
    /// MsgFeeder's Atom feeds and its filters, over the shipped Config/MsgFeederInterestList.xml.
    /// </summary>
    public class MsgFeederTests
    {
        private static string Root()
        {
            string root = InstallTree.Make();
            MsgFeederInterestList.Load(Path.Combine(root, "Config", "MsgFeederInterestList.xml"));
            return root;
        }

        /// <summary>
        /// The ETN is always 0042, so alert ids differ only by phenomenon, significance and office.
        /// The location goes into both locationKey and bLocCd.
        /// </summary>
        private static string Alert(string phenom, string sgnfcnc, string office, string action, string pil, string loc, string state, DateTime procTm)
        {
            return string.Format("<BERecord locationKey=\"{5}\"><BEHdr><procTm>{7:yyyyMMddHHmmss}</procTm><bPIL>{4}</bPIL><bEvent><ePhenom>{0}</ePhenom><eSgnfcnc>{1}</eSgnfcnc>"
                + "<eETN>0042</eETN><eOfficeId>{2}</eOfficeId><eActionCd>{3}</eActionCd></bEvent><bLocations><bLocCd bLoc=\"{5}\">{5}</bLocCd><bStCd>{6}</bStCd></bLocations></BEHdr></BERecord>",
                phenom, sgnfcnc, office, action, pil, loc, state, procTm);
        }

        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// All records go under one Data root, and the modification time is set after writing so
        /// the write itself doesn't overwrite it.
        /// </summary>
        private static void Write(string dir, string name, DateTime written, params string[] records)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "<Data>" + string.Concat(records) + "</Data>");
            File.SetLastWriteTime(path, written);
        }

        [Fact]
        public void BEUrgentFeedMergesBERecordLocationsIntoItsAlerts()
        {
            Root();
            DateTime now = DateTime.Now;
            string feeds = Path.Combine(Config.VolatileRoot, "twcfeeds");
            Write(Path.Combine(feeds, "BEUrgent"), "u.i2m", now.AddSeconds(-2), Alert("TO", "W", "KFFC", "NEW", "TOR", "GAC121", "GA", now));
            // The CON tornado at GAC089 shares id TO_W_0042_KFFC with the urgent alert and is
            // merged into it. The KOKX severe warning becomes its own item. The winter storm
            // warning is filtered out, as the interest list test shows.
            Write(Path.Combine(feeds, "BERecord"), "r.i2m", now.AddSeconds(-1),
                Alert("TO", "W", "KFFC", "CON", "TOR", "GAC089", "GA", now), Alert("SV", "W", "KOKX", "NEW", "SVR", "NYC061", "NY", now), Alert("WS", "W", "KOKX", "NEW", "WSW", "NYZ072", "NY", now));

            // the folder as MsgFeederApp.GetFeed builds it from the Routine ingester's folder
            string feedDir = Path.Combine(Config.VolatileRoot, @"MsgIngester-7787\") + @"..\twcfeeds\BEUrgent\";
            SyndicationFeed feed = new SELREFENSyndicationFeed { feedType = "BEUrgent", feedDir = feedDir }.GetAtomFeed().Feed;

            // Each item id is the feed type followed by the id GetAlertId gives.
            Assert.Equal(new[] { "BEUrgentTO_W_0042_KFFC", "BEUrgentSV_W_0042_KOKX" }, feed.Items.Select(i => i.Id));
            XmlNode merged = Node(((TextSyndicationContent)feed.Items.First().Content).Text);
            Assert.Equal(new[] { "GAC089", "GAC121" }, merged.SelectNodes("BEHdr/bLocations/bLocCd").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void FeedRequestBeforeAnyMessageAnswersAnEmptyFeedAndTheFeederKeepsServing()
        {
            string root = InstallTree.Make();
            using (var program = InstallTree.Mono("SELREFEN.MsgFeeder.exe", "/c Config/I2AppConfig.xml", root))
            using (var web = new WebClient())
            {
                try
                {
                    // Polls up to 100 times, 200 ms apart, until the service answers. The first
                    // answer can come before any message exists.
                    string url = "http://localhost:8000/MsgFeederWCFService/GetFeed?feedType=BEUrgent", first = null;
                    for (int i = 0; i < 100 && first == null; i++)
                    {
                        try { first = web.DownloadString(url); }
                        catch (WebException) { Thread.Sleep(200); }
                    }
                    // The second request checks that the feeder still serves after answering with
                    // an empty feed.
                    foreach (string answer in new[] { first, web.DownloadString(url) })
                    {
                        SyndicationFeed feed = SyndicationFeed.Load(XmlReader.Create(new StringReader(answer)));
                        Assert.Equal("BEUrgent", feed.Title.Text);
                        Assert.Empty(feed.Items);
                    }
                }
                finally
                {
                    // SIGTERM is sent in the finally. Exit within 20 seconds is asserted only
                    // after it.
                    Process.Start("kill", "-TERM " + program.Id).WaitForExit();
                }
                Assert.True(program.WaitForExit(20000), "MsgFeeder did not stop on SIGTERM");
            }
        }

        [Fact]
        public void EncryptedMessageOnAnI2STVHeadendIsServed()
        {
            string root = Root();
            string inbox = Path.Combine(Config.VolatileRoot, "MsgIngester-7787");
            Directory.CreateDirectory(inbox);
            string payload = Path.Combine(root, "alert.xml");
            Write(root, "alert.xml", DateTime.Now, Alert("TO", "W", "KFFC", "NEW", "TOR", "GAC121", "GA", DateTime.Now));
            string keyFile = Path.Combine(root, "msg.key");
            File.WriteAllBytes(keyFile, MessagePathTests.Payload(32));
            // The message is written straight into the ingester inbox, asking storeData to file
            // the payload as BEUrgent data.
            string msg = MessagePathTests.Message(inbox, "<Descriptors><Decrypt keyFile=\"" + keyFile + "\"/><Gzip/>"
                + "<Exec workRequest=\"storeData(filename={0}, datatype=BEUrgent)\"/></Descriptors>", File.ReadAllBytes(payload));

            var platform = Config.Platform;
            // Platform is static, so it is changed only around Process and restored in the finally
            // for later tests.
            Config.Platform = Config.HeadendProvisionEnum.I2STV;   // as <SelrefenPlatform>I2STV</SelrefenPlatform> sets it
            try
            {
                MessagePathTests.Process(root, msg);
            }
            finally
            {
                Config.Platform = platform;
            }

            // The recorder runs no request, so only what the processor job itself writes on an
            // I2STV headend can supply this item in the sibling twcfeeds folder.
            SyndicationFeed feed = new SELREFENSyndicationFeed { feedType = "BEUrgent", feedDir = inbox + @"\..\twcfeeds\BEUrgent\" }.GetAtomFeed().Feed;
            Assert.Equal(new[] { "BEUrgentTO_W_0042_KFFC" }, feed.Items.Select(i => i.Id));
        }

        [Fact]
        public void InterestListMapsIcaoAndFiltersAlertsAndTropicalAdvisories()
        {
            Root();
            Assert.Equal("KATL", MsgFeederInterestList.GetICAO("5137"));
            Assert.Equal("KJFK", MsgFeederInterestList.GetICAO("100412"));
            Assert.Equal("KPDK", MsgFeederInterestList.GetICAO("PDK"));
            Assert.Equal("", MsgFeederInterestList.GetICAO("ORD"));

            DateTime now = DateTime.Now;
            // With the shipped list, NEW and EXT pass and CAN does not. Flood warnings pass for
            // KOKX with PIL FFW but not for KBOX or with FFS, and this winter storm warning does
            // not pass. A rejected alert gives an empty string.
            Assert.Equal("TO_W_0042_KFFC", MsgFeederInterestList.GetAlertId(Node(Alert("TO", "W", "KFFC", "NEW", "TOR", "GAC121", "GA", now))));
            Assert.Equal("", MsgFeederInterestList.GetAlertId(Node(Alert("TO", "W", "KFFC", "CAN", "TOR", "GAC121", "GA", now))));
            Assert.Equal("SV_W_0042_KBOX", MsgFeederInterestList.GetAlertId(Node(Alert("SV", "W", "KBOX", "EXT", "SVR", "MAC025", "MA", now))));
            Assert.Equal("FF_W_0042_KOKX", MsgFeederInterestList.GetAlertId(Node(Alert("FF", "W", "KOKX", "NEW", "FFW", "NYC061", "NY", now))));
            Assert.Equal("", MsgFeederInterestList.GetAlertId(Node(Alert("FF", "W", "KBOX", "NEW", "FFW", "MAC025", "MA", now))));
            Assert.Equal("", MsgFeederInterestList.GetAlertId(Node(Alert("FF", "W", "KOKX", "NEW", "FFS", "NYC061", "NY", now))));
            Assert.Equal("", MsgFeederInterestList.GetAlertId(Node(Alert("WS", "W", "KOKX", "NEW", "WSW", "NYZ072", "NY", now))));

            // Returns the storm id when the advisory passes. Of these cases, only ATLN with TCP
            // does.
            Func<string, string, string> tropical = (basin, pil) => MsgFeederInterestList.GetTropicalId(
                Node("<advisoryinfo><storm_id>AL092024</storm_id><basin>" + basin + "</basin><pil>" + pil + "</pil></advisoryinfo>"));
            Assert.Equal("AL092024", tropical("ATLN", "TCP"));
            Assert.Equal("", tropical("ATLN", "TWT"));
            Assert.Equal("", tropical("WPAC", "TCM"));
        }

        [Fact]
        public void WatchesAreServedOncePerLocationAndLateRepeatsAreDropped()
        {
            string root = Root();
            DateTime procTm = DateTime.Now.AddMinutes(-10);
            // Each watch is a new tornado watch with PIL WOU, and its state is the first two
            // characters of the location. Its id carries no office.
            Func<string, DateTime, string> watch = (loc, time) => MsgFeederInterestList.GetAlertId(Node(Alert("TO", "A", "KFFC", "NEW", "WOU", loc, loc.Substring(0, 2), time)));
            // Reloads WatchEvents.xml on every call, so each count reflects the file as the last
            // GetAlertId left it.
            Func<int> events = () => { var doc = new XmlDocument(); doc.Load(Path.Combine(root, "Config", "WatchEvents.xml")); return doc.SelectNodes("Watch/Event").Count; };

            // The processing time is ten minutes ago, and the later cases add 60 and 181 seconds
            // to it.
            Assert.Equal("TO_A_0042", watch("GAC121", procTm));
            Assert.Equal("TO_A_0042", watch("GAC121", procTm));   // the same message read again
            Assert.Equal(1, events());
            Assert.Equal("TO_A_0042", watch("ALC001", procTm));
            Assert.Equal(2, events());
            Assert.Equal("", watch("GAC121", procTm.AddSeconds(60)));   // a later repeat for a served location
            Assert.Equal("", watch("GAC033", procTm.AddSeconds(181)));  // later than BERecord's batchIntervalSeconds
            Assert.Equal(2, events());
        }
    }
}
