/*
 * Checks TextToSpeechConfig's rewrite rules, first with the config that InstallTree.Make installs
 * and then with a config file written here, and that null text comes back as null.
 */
using System;
using System.IO;
using SELREFEN.SE.Audio;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.Audio
{
    public class TextToSpeechConfigTests
    {
        [Fact]
        public void PreRulesSeeTheTextAsWrittenPostRulesTheLowercasedText()
        {
            string root = InstallTree.Make();
            // NWS, 75F and TSTMS are rewritten and the ellipsis dropped, all in lowercase.
            Assert.Equal("national weather service: sunny and 75 degrees, thunderstorms",
                TextToSpeechConfig.GetConfiguration().ApplyRules("NWS: Sunny and 75F... TSTMS"));

            // A rule of another voice than the configured one and a rule that does not parse are
            // left out; the others still apply.
            string file = Path.Combine(root, "Managed", "Config", "TextToSpeechConfig.xml");
            File.WriteAllText(file, "<TextToSpeechConfig><Rules><Pre>" +
                "<Rule><From>\\bNWS\\b</From><To>National Weather Service</To></Rule>" +
                "<Rule voiceId='7'><From>Sunny</From><To>Cloudy</To></Rule>" +
                "<Rule><From>(</From><To>x</To></Rule>" +
                "<Rule><From>(\\d+)F\\b</From><To>$1 degrees</To></Rule>" +
                "</Pre><Post>" +
                "<Rule><From>\\bmph\\b</From><To>miles per hour</To></Rule>" +
                "<Rule><From>WIND</From><To>x</To></Rule>" +
                "</Post></Rules></TextToSpeechConfig>");
            File.SetLastWriteTime(file, new DateTime(2001, 1, 1));
            TextToSpeechConfig config = TextToSpeechConfig.GetConfiguration();
            // Sunny stays because its rule is for voice 7, the unparseable "(" rule is skipped,
            // 75F becomes 75 degrees, the post rule for mph matches the lowercased MPH, the post
            // rule for WIND never matches lowercased text, and the trailing lowercase nws is not
            // matched by the pre rule's NWS.
            Assert.Equal("national weather service: sunny, 75 degrees, wind 10 miles per hour, nws",
                config.ApplyRules("NWS: Sunny, 75F, WIND 10 MPH, nws"));
            Assert.Null(config.ApplyRules(null));
        }
    }
}
