/*
 * Tests the playlist pipeline from rule evaluation to finished documents. It covers rulesets
 * evaluated against observation documents, expansion of config placeholders, the dynamic engine
 * fitting products to a requested duration, and the builder producing a LoadPlaylist document. It
 * also runs the rseval command-line tool as a child process. Every test except the ruleset test
 * first builds the shipped install tree. The engine, builder and rseval tests also store an
 * observation and a forecast for USGA0028 through the data access layer, so the product rules find
 * data for the primary location. The ruleset test instead passes its documents straight to
 * Evaluate, keyed "obs".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Rulesets;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.Playlist
{
    public class PlaylistTests
    {
        /// <summary>
        /// Parses a literal into a document; LoadXml throws on malformed text, so a broken literal
        /// fails the test at setup rather than inside the code under test.
        /// </summary>
        private static XmlDocument Xml(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// The shipped install tree with an observation and a forecast stored for the machine's
        /// primary location (USGA0028), through the data access layer.
        /// </summary>
        private static DataAccessLayer StoreLocalData()
        {
            InstallTree.Make();
            var dal = new DataAccessLayer();
            // Both documents expire one hour after now in UTC, in the yyyyMMddHHmm form, so the
            // stored data stays current for the length of the test.
            string expires = DateTime.UtcNow.AddHours(1).ToString("yyyyMMddHHmm");
            dal.Store(Xml("<LocalObs><loc>USGA0028</loc><expires>" + expires + "</expires><temp>75</temp></LocalObs>"));
            dal.Store(Xml("<LocalForecast><loc>USGA0028</loc><expires>" + expires + "</expires><hi>80</hi></LocalForecast>"));
            return dal;
        }

        [Fact]
        public void RulesetGivesFirstMatchingRuleNullWithoutMatchAndItsDefault()
        {
            // The {0} slot takes an optional extra rule; a rule with no Condition matches
            // anything, which is how "Local" becomes the fallback. The comparison is written as
            // &gt; because the condition sits inside XML text.
            string rules = @"<Flavor><Ruleset>
                <Rule><Condition>obs is not None and int(obs.SelectSingleNode('LocalObs/temp').InnerText) &gt; 90</Condition><Results><Theme>Hot</Theme></Results></Rule>
                <Rule><Condition>iteration == 1</Condition><Results><Theme>Second</Theme></Results></Rule>
                {0}</Ruleset></Flavor>";
            var hot = Xml("<LocalObs><temp>95</temp></LocalObs>");
            var mild = Xml("<LocalObs><temp>70</temp></LocalObs>");
            // Each call parses a fresh ruleset whose result is the InnerText of Results, which
            // here is the Theme text. It sets iteration as a module global and evaluates with obs
            // under the name "obs". The using block disposes the ruleset after one evaluation.
            Func<string, XmlDocument, int, string> evaluate = (defaultRule, obs, iteration) =>
            {
                using (IRuleset<string> ruleset = XmlParser.parseRulesetXmlDoc<string>(Xml(string.Format(rules, defaultRule)), "Results", node => node.InnerText))
                {
                    ruleset.AddDefaultModuleGlobal("iteration", iteration);
                    return ruleset.Evaluate(new Dictionary<string, XmlDocument> { { "obs", obs } });
                }
            };

            Assert.Equal("Hot", evaluate("", hot, 0));
            Assert.Equal("Second", evaluate("", mild, 1));
            // Traced: temp 70 is not above 90 and iteration 0 is not 1, and the slot is empty, so
            // nothing matches and Evaluate gives null.
            Assert.Null(evaluate("", mild, 0));
            // A null obs fails the first condition at "obs is not None" before the node lookup
            // runs, so no exception is raised.
            Assert.Null(evaluate("", null, 0));
            Assert.Equal("Local", evaluate("<Rule><Results><Theme>Local</Theme></Results></Rule>", mild, 0));
            // The first matching rule wins: a hot obs still gives "Hot" even when the
            // unconditional rule follows.
            Assert.Equal("Hot", evaluate("<Rule><Results><Theme>Local</Theme></Results></Rule>", hot, 0));
        }

        [Fact]
        public void ConfigResolvesTextWithFivePlaceholders()
        {
            InstallTree.Make();
            ProductConfig.ResetMachineConfig();
            ProductConfig config = ProductConfig.LoadConfig(new string[0], null, new DataAccessLayer());
            // All five placeholders in one string are replaced; in this tree secondaryCounties
            // expands to the single county GAC089.
            Assert.Equal("Test Headend: GAC121 GAC089 USGA0028 84W-33N",
                config.FindKey("{HeadendName}: {primaryCounty} {secondaryCounties} {primaryLocation} {PrimaryLatitudeLongitude}"));
        }

        [Fact]
        public void EngineFitsProductsToTheDurationOrFails()
        {
            var dal = StoreLocalData();
            var engine = new DynamicPlaylistEngine(null, null);
            // Every successful build must fill the requested duration exactly. The result is
            // rendered as "sceneId:duration" pairs in SceneRef order for comparison.
            Func<int, string> build = duration =>
            {
                PlaylistInfo info = engine.BuildPlaylist(new PlaylistParameters("p1", "Local", duration), new[] { "CurrentConditions", "Forecast" }, false, dal);
                Assert.Equal(duration, info.ActualDuration);
                return string.Join(" ", info.Xml.SelectNodes("Window/SceneSequence/SceneRef").Cast<XmlElement>()
                    .Select(e => e.GetAttribute("sceneId") + ":" + e.GetAttribute("duration")));
            };

            // minimum 240 + 300, grown by steps of 30 and 60 in turn up to the maxima
            Assert.Equal("CurrentConditions:360 Forecast:540", build(900));
            // At 600 both products end at 300 each, which fills the 600 exactly.
            Assert.Equal("CurrentConditions:300 Forecast:300", build(600));
            // the forecast does not fit, and current conditions alone reach 360 at most
            var e1 = Assert.Throws<PlaylistManagementException>(() => build(500));
            // The failure is reported by this exact message, so any change to the wording breaks
            // this assertion.
            Assert.Equal("DynamicPlaylistEngine unable to build playlist at requested duration", e1.Message);

            // a reload and repeat window may be shorter; a product without data is left out
            dal.Delete("LocalForecast", "USGA0028");
            var parameters = new PlaylistParameters("p1", "Local", 600) { ReloadAndRepeat = true };
            PlaylistInfo shorter = engine.BuildPlaylist(parameters, new[] { "CurrentConditions", "Forecast" }, false, dal);
            // With ReloadAndRepeat the window is accepted at 360 although 600 was requested, which
            // is the current-conditions maximum noted above.
            Assert.Equal(360, shorter.ActualDuration);
            Assert.Equal(1, shorter.Xml.SelectNodes("Window/Scenes/Scene").Count);
        }

        [Fact]
        public void BuilderMakesTheLoadPlaylistDocumentOfTheShippedFlavor()
        {
            var dal = StoreLocalData();

            // Builds from the shipped "Local" flavor using the two stored documents.
            XmlDocument doc = new PlaylistBuilder(dal, new PlaylistParameters("p1", "Local", 900)).GeneratePlaylist();

            XmlElement load = doc.DocumentElement;
            Assert.Equal("LoadPlaylist", load.Name);
            Assert.Equal("p1", load.GetAttribute("id"));
            Assert.Equal("900", load.GetAttribute("totalDuration"));
            Assert.Equal("Local", load.SelectSingleNode("PlaylistParameters/Flavor").InnerText);
            XmlElement window = (XmlElement)load.SelectSingleNode("Window[@id='Main']");
            Assert.Equal(new[] { @"Domestic\CurrentConditions", @"Domestic\Forecast" },
                window.SelectNodes("Scenes/Scene/@path").Cast<XmlNode>().Select(n => n.Value));
            // Each scene lists its data refs; the observation ref is resolved to the primary
            // location, and the stored document is embedded under it, so the stored temp of 75
            // reads back.
            XmlElement obsRef = (XmlElement)window.SelectSingleNode("Scenes/Scene[@id='CurrentConditions']/Refs/Ref");
            Assert.Equal("DataObject.CurrentConditions.obs.0", obsRef.GetAttribute("name"));
            Assert.Equal("USGA0028", obsRef.GetAttribute("resolvedKey"));
            Assert.Equal("75", obsRef.SelectSingleNode("LocalObs/temp").InnerText);

            // An unknown flavor makes GeneratePlaylist return null here instead of throwing.
            Assert.Null(new PlaylistBuilder(dal, new PlaylistParameters("p2", "NoSuchFlavor", 900)).GeneratePlaylist());
        }

        [Fact]
        public void RsevalPrintsResultsAndReportsAMalformedRuleset()
        {
            // Called only to make the tree and store the data; the returned layer is not needed.
            StoreLocalData();
            string root = Config.RootPath;
            File.WriteAllText(Path.Combine(root, "bad.xml"), "<Ruleset><Rule><Condition>obs is</Condition><Result/></Rule></Ruleset>");
            // rseval runs under mono with the product paths relative to WorkingDirectory. Output
            // is redirected so it can be searched.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallTree.Programs, "rseval.exe") + "\" -result:PlaylistProps "
                + @"Managed/Products/CurrentConditions/Product.xml Managed/Products/Forecast/Product.xml")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            // MONO_IOMAP=all makes mono resolve file paths without regard to case or slash
            // direction.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            string output;
            using (Process rseval = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot block the child while the test waits for it.
                output = rseval.StandardOutput.ReadToEnd();
                rseval.WaitForExit();
            }
            Assert.Contains("Forecast/Product.xml:" + Environment.NewLine + "<PlaylistProps active=\"true\" priority=\"2\"", output);
            // Splitting on the marker gives one more piece than there are matches, so subtracting
            // 1 counts exactly two active results, one per product file.
            Assert.Equal(2, output.Split(new[] { "<PlaylistProps active=\"true\"" }, StringSplitOptions.None).Length - 1);

            // The same start info is reused with only the arguments changed, so the working
            // directory and MONO_IOMAP carry over.
            start.Arguments = "\"" + Path.Combine(InstallTree.Programs, "rseval.exe") + "\" bad.xml";
            using (Process rseval = Process.Start(start))
            {
                output = rseval.StandardOutput.ReadToEnd();
                rseval.WaitForExit();
            }
            Assert.Contains("bad.xml:", output);
            Assert.Contains("invalid syntax", output);
        }
    }
}
