/*
 * Tests the I2SceneExporter plugin of a scene file. Save writes sibling XML files next to the
 * scene (_SceneRefs, _SceneLayout, _SceneDataGraph), Dump and DumpFull write the two dump files,
 * and SDPath rewrites font, image and prefix paths in the loaded scene. Scenes go into a new
 * folder, either copied from the shared example weather.xml or built inline from DataPoint
 * containers. The ref test saves three times in one folder, so each save reads the refs file left
 * by the one before, and their order matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SceneHost;
using Xunit;

namespace SELREFEN.Tests.Scene
{
    public class SceneExportTests
    {
        /// <summary>
        /// Resolved against the test output directory, so the stubs folder must sit two levels
        /// above it.
        /// </summary>
        private static readonly string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/SceneHost/weather.xml");

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SceneExportTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The file is always named weather.xml, so repeated calls in one folder overwrite the
        /// scene while keeping the earlier _SceneRefs.xml for the next save to read.
        /// </summary>
        private static SceneFile Scene(string folder, string xml)
        {
            string file = Path.Combine(folder, "weather.xml");
            File.WriteAllText(file, xml);
            return new SceneFile(file);
        }

        /// <summary>
        /// UseSequence is true only when sequenceNum &gt; 0, and the bool concatenates as "True" or
        /// "False"; every data point uses SequenceGroup 1.
        /// </summary>
        private static string DataPoint(string name, int sequenceNum)
        {
            return "<Container name='" + name + "'><Plugin name='I2DataPoint'><Param name='UseSequence' type='bool'>" + (sequenceNum > 0)
                + "</Param><Param name='SequenceGroup' type='int'>1</Param><Param name='SequenceNum' type='int'>" + sequenceNum + "</Param></Plugin>"
                + "<Plugin name='DataObject'><Param name='TypeStr'>LocalObservation</Param></Plugin>"
                + "<Plugin name='ControlDPObject'><Param name='description'>" + name + "</Param></Plugin></Container>";
        }

        /// <summary>Saves the scene with a fresh exporter, as each save in the engine does; returns "name key sequence" of each ref and nextRef.
        /// The data objects leave out their Fields setting: the engine gives it its empty value.</summary>
        private static string[] SaveRefs(string folder, params string[] dataPoints)
        {
            // The exporter plugin gets Resolution 0 and an empty Metadata, and the data points sit
            // under a single Root container.
            SceneFile scene = Scene(folder, "<Scene name='weather'><Plugin name='I2SceneExport'><Param name='Resolution' type='int'>0</Param><Param name='Metadata'/></Plugin>"
                + "<Container name='Root'>" + string.Concat(dataPoints) + "</Container></Scene>");
            // The return string starts with "Misc values in use:" even when it lists none. The
            // arguments 0,0,1920,1080 reappear as the layout's screenBoundingBox.
            Assert.StartsWith("Misc values in use:", scene.LoadPlugin().Save(scene.Path, 0, 0, 1920, 1080));
            XElement refs = XDocument.Load(scene.Path + "_SceneRefs.xml").Root;
            // The string cast of a missing sequence attribute is null, which concatenates as
            // empty, leaving the trailing space seen in "{ref_2} ".
            return refs.Element("Refs").Elements("Ref").Select(r => r.Attribute("name").Value + " " + r.Attribute("key").Value + " " + (string)r.Attribute("sequence"))
                .Concat(new[] { "nextRef " + refs.Attribute("nextRef").Value }).ToArray();
        }

        [Fact]
        public void RefsAreNamedAndKeyedAndKeepTheirKeysUntilTheirSequenceChanges()
        {
            string folder = NewFolder();
            // Trace: the first save keys Temp (SequenceNum 1) as ref_0 with sequence 1.0 and Wind
            // (2) as ref_1 with 1.1, then sets nextRef 2. The second adds Rain, with no sequence,
            // as ref_2. The third swaps the two numbers, so Temp and Wind get ref_3 and ref_4 and
            // nextRef becomes 5, while Rain keeps ref_2. Ref names follow position (/1., /2.,
            // /3.), not container name.
            Assert.Equal(new[] { "DataObject.1.1/1. {ref_0} 1.0", "DataObject.1.1/2. {ref_1} 1.1", "nextRef 2" },
                SaveRefs(folder, DataPoint("Temp", 1), DataPoint("Wind", 2)));
            // The next save reads the last refs: the keys stay and numbering goes on from nextRef.
            Assert.Equal(new[] { "DataObject.1.1/1. {ref_0} 1.0", "DataObject.1.1/2. {ref_1} 1.1", "DataObject.1.1/3. {ref_2} ", "nextRef 3" },
                SaveRefs(folder, DataPoint("Temp", 1), DataPoint("Wind", 2), DataPoint("Rain", 0)));
            // A sequence group whose order changed gets new keys for all its refs.
            Assert.Equal(new[] { "DataObject.1.1/1. {ref_3} 1.1", "DataObject.1.1/2. {ref_4} 1.0", "DataObject.1.1/3. {ref_2} ", "nextRef 5" },
                SaveRefs(folder, DataPoint("Temp", 2), DataPoint("Wind", 1), DataPoint("Rain", 0)));
        }

        [Fact]
        public void LayoutHoldsTheDirectorTimelineAndTheAudioFrames()
        {
            SceneFile scene = Scene(NewFolder(), File.ReadAllText(example));
            string result = scene.LoadPlugin().Save(scene.Path, 0, 0, 1920, 1080);
            Assert.Equal("Misc values in use:\n\tRoot/Temp (1/2): #rising\n", result);

            XElement layout = XDocument.Load(scene.Path + "_SceneLayout.xml").Root;
            // The bounding box echoes the Save arguments, and hasErrors is false for the example
            // scene.
            Assert.Equal("0,0,1920,1080 false", layout.Attribute("screenBoundingBox").Value + " " + layout.Attribute("hasErrors").Value);
            XElement timeline = layout.Element("Timeline");
            Assert.Equal("Default 0 300", string.Join(" ", timeline.Attributes().Select(a => a.Value)));
            Assert.Equal(new[] { "Pause 60 0 In Forward", "Stop 299 0 End Forward" },
                timeline.Elements("Event").Select(e => string.Join(" ", e.Attributes().Select(a => a.Value))));
            // Animation paths use the same 1-based container index form that GetContainer takes.
            Assert.Equal(new[] { "1/1", "1/2", "1/3" }, timeline.Elements("Animation").Select(a => a.Attribute("path").Value));
            XElement clip = timeline.Element("Track").Element("Clips").Element("Clip");
            Assert.Equal("1 0 5 0 5 audio/weather/theme.wav", timeline.Element("Track").Attribute("channel").Value + " " + string.Join(" ", clip.Attributes().Select(a => a.Value)) + " " + clip.Value);

            // Starts at the pause point plus the delay; ends before the next event, less the lead-out.
            XElement audio = layout.Element("Audio").Element("Audio");
            Assert.Equal("1/4 SingleClipAudio.1.1/4. 65 288", string.Join(" ", new[] { "path", "refName", "startFrame", "endFrame" }.Select(a => audio.Attribute(a).Value)));
            XElement refs = XDocument.Load(scene.Path + "_SceneRefs.xml").Root;
            // The static assets appear in this order; the dynamic asset is a folder prefix ending
            // in "/".
            Assert.Equal(new[] { "image/backgrounds/sky.peak", "font/weather/Sans.peak", "audio/weather/theme.wav" },
                refs.Element("StaticAssets").Elements().Select(a => a.Attribute("path").Value));
            Assert.Equal("image/weather/icons/", refs.Element("DynamicAssets").Element("DynamicAsset").Attribute("path").Value);
            // Only the data graph file's presence is checked, not its content.
            Assert.True(File.Exists(scene.Path + "_SceneDataGraph.xml"));
        }

        [Fact]
        public void DumpsWriteTheDataContainersAndEveryPluginValue()
        {
            SceneFile scene = Scene(NewFolder(), File.ReadAllText(example));
            // Dump and DumpFull run on a loaded exporter without a Save first.
            I2SceneExporter export = scene.LoadPlugin();
            export.Dump();
            export.DumpFull();

            // The plain dump holds only the data containers, each with its index path and current
            // value.
            Assert.Equal(new[] { "1/2/1 72", "1/2/2 image/weather/icons/sun" },
                XDocument.Load(scene.Path + "_SceneDump.xml").Root.Elements().Select(c => c.Attribute("path").Value + " " + c.Value));
            XElement full = XDocument.Load(scene.Path + "_SceneDump (Full).xml").Root;
            XElement wind = full.Element("Containers").Elements().Single(c => c.Attribute("name").Value == "Wind");
            Assert.Equal("2", wind.Elements("Plugin").Single(p => p.Attribute("name").Value == "I2DataPoint").Elements().Single(p => p.Attribute("name").Value == "SequenceNum").Value);
            Assert.Equal(new[] { "Metadata product=Current Conditions;bucket=local;", "Resolution 0" },
                full.Element("Scene").Element("Plugin").Elements().Select(p => p.Attribute("name").Value + " " + p.Value));
            Assert.Equal(2, full.Element("Scene").Element("Stage").Element("Director").Elements("Event").Count());
        }

        [Fact]
        public void SDPathRenamesFontsImagesAndPrefixesInTheScene()
        {
            // SDPath returns an empty string here and changes the loaded scene in memory; the
            // checks below read export.Scene, not a file.
            I2SceneExporter export = Scene(NewFolder(), File.ReadAllText(example)).LoadPlugin();
            Assert.Equal("", export.SDPath("weather/", "local/"));

            // Each "weather/" segment becomes "local/" in the font, the image path and the
            // DataImage prefix, while image/backgrounds/sky, which holds no "weather/", is left as
            // it was.
            Assert.Equal("FONT*local/Sans", export.Scene.GetContainer("1/2/1").GetPluginValue("Text", "font"));
            Assert.Equal("image/local/icons/sun", export.Scene.GetContainer("1/2/2").ImagePath);
            Assert.Equal("local/icons/", export.Scene.GetContainer("1/2/2").GetPluginValue("DataImage", "Prefix"));
            Assert.Equal("image/backgrounds/sky", export.Scene.GetContainer("1/1").ImagePath);
        }
    }
}
