/*
 * Exercises the render controller's PlaylistManager against an in-process Galvavik engine that
 * logs every command it receives and keeps its pending timed commands, so the tests assert on that
 * log and schedule. One class fixture starts the engine, builds an install tree whose config
 * points at the engine's port with the board disabled, copies the example scenes, and creates a
 * single PlaylistManager that every test shares. The log, the manager and the static Config are
 * shared, so tests take counts before an action and compare them after, and most tests unload what
 * they load. One test instead runs the controller executable as a child process on playlist files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.RenderController;
using SELREFEN.I2.RenderController.Galvavik;
using SELREFEN.I2.RenderController.Galvavik.DataRef;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using SELREFEN.Tests.I2;
using SELREFEN.Util;
using Xunit;

namespace SELREFEN.Tests.RenderController
{
    /// <summary>
    /// The render controller against the engine stand-in (stubs/GalvavikEngine) on a free port, with
    /// the example scenes weather and crawl (stubs/GalvavikEngine/example/scene) and the clock's
    /// timers (tsiiBoardInstalled false).
    /// </summary>
    public class RenderControllerTests : IClassFixture<RenderControllerTests.EngineFixture>
    {
        /// <summary>
        /// xUnit builds this once for the whole test class and disposes it after the last test, so
        /// engine state and playlists carry over between tests.
        /// </summary>
        public class EngineFixture : IDisposable
        {
            /// <summary>
            /// Port 0 lets the engine choose its port; Engine.Port gives the real one, which is
            /// written into the config below.
            /// </summary>
            public readonly GalvavikEngine.Engine Engine = new GalvavikEngine.Engine(0, null);
            public readonly string Root;
            public readonly PlaylistManager Manager;

            public EngineFixture()
            {
                Engine.Start();
                Root = InstallTree.Make();
                string config = Path.Combine(Root, "Config", "I2AppConfig.xml");
                // Both replacements only take effect if the shipped config contains these exact
                // attribute texts; otherwise the file is left unchanged and the controller keeps
                // port 6100 and the board setting.
                File.WriteAllText(config, File.ReadAllText(config)
                    .Replace("tsiiBoardInstalled=\"true\"", "tsiiBoardInstalled=\"false\" cleanupDelay=\"1\"")
                    .Replace("port=\"6100\"", "port=\"" + Engine.Port + "\""));
                Config.LoadConfigFile(config);
                Config.GalvavikRoot = Path.Combine(Root, "Galvavik");
                string scenes = Path.Combine(Path.GetDirectoryName(InstallTree.Shipped), "stubs", "GalvavikEngine", "example", "scene");
                Directory.CreateDirectory(Config.GalvavikSceneRoot);
                // File.Copy without the overwrite flag throws if the scene root already holds a
                // file with that name.
                foreach (string file in Directory.GetFiles(scenes))
                    File.Copy(file, Path.Combine(Config.GalvavikSceneRoot, Path.GetFileName(file)));
                // The engine wrapper passed here is what DataReferenceFactory and the load, run
                // and unload calls in the tests go through.
                Manager = PlaylistManager.Init(new SELREFEN.I2.RenderController.Galvavik.GalvavikEngine());
            }

            public void Dispose()
            {
                Engine.Stop();
                // The board's timer thread keeps a process alive until it is shut down.
                Type board = typeof(PlaylistManager).Assembly.GetType("SELREFEN.I2.RenderController.TSIIBoard");
                object instance = board.GetProperty("Instance").GetValue(null);
                board.GetMethod("Shutdown").Invoke(instance, null);
            }
        }

        private readonly EngineFixture fixture;

        public RenderControllerTests(EngineFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds one window with a weather scene holding a LocalObservation ref (temp 72) and a
        /// crawl scene holding a Headline table row keyed by headline. The sequence is weather for
        /// weatherFrames frames, then crawl for 30, and totalDuration is their sum, so
        /// weatherFrames 60 gives 90. Neither argument is escaped, so both must be XML-safe.
        /// </summary>
        private static string Playlist(string id, int weatherFrames, string headline)
        {
            return "<LoadPlaylist id=\"" + id + "\" totalDuration=\"" + (weatherFrames + 30) + "\"><Window id=\"1\"><Scenes>" +
                "<Scene id=\"weather\" path=\"weather\"><Refs><Ref name=\"DataObject.1.1/2.\" type=\"LocalObservation\" resolvedKey=\"KATL\"><LocalObservation><temp>72</temp></LocalObservation></Ref></Refs></Scene>" +
                "<Scene id=\"crawl\" path=\"crawl\"><Refs><Ref name=\"DataTable.headlines.1/2.Item\" type=\"Headline\" resolvedKey=\"" + headline + "\" template=\"1/1.Item\"><Headline><text>" + headline + "</text></Headline></Ref></Refs></Scene>" +
                "</Scenes><SceneSequence><SceneRef sceneId=\"weather\" duration=\"" + weatherFrames + "\"/><SceneRef sceneId=\"crawl\" duration=\"30\"/></SceneSequence></Window></LoadPlaylist>";
        }

        /// <summary>
        /// The PlaylistManager calls take the root element of a parsed command, not a string.
        /// </summary>
        private static XmlElement Element(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// Formats a UTC time the way the startTime attributes expect it.
        /// </summary>
        private static string At(DateTime utc)
        {
            return new DateTimeFrames(utc).ToString();
        }

        /// <summary>
        /// The engine log grows over the whole test class, so callers compare this count before and
        /// after an action.
        /// </summary>
        private int Count(string text)
        {
            return fixture.Engine.Log.Count(l => l.Contains(text));
        }

        [Fact]
        public void PlaylistFileModeRunsThePlaylistOnTheEngineAndExits()
        {
            // A playlist whose window has no scenes; the controller must log an error for it and
            // still exit with code 0.
            File.WriteAllText(Path.Combine(fixture.Root, "bad.xml"), "<RenderControl><LoadPlaylist id=\"bad\"><Window id=\"1\"/></LoadPlaylist></RenderControl>");
            // A radar loop as playlist generation writes it for an ImageClip ref
            string loop = "<Ref name=\"ImageClip.map.1/3.\" type=\"LocalImageSequence\" resolvedKey=\"W85-N35-301\"><LocalImageSequence><Images/>" +
                "<VlnFile>/cuts/loop.vln</VlnFile><firstImageTime>202506011220</firstImageTime><lastImageTime>202506011230</lastImageTime><loopValidTime>202506011230</loopValidTime></LocalImageSequence></Ref>";
            // Splices the radar loop into the weather scene's Refs by replacing the text between
            // its last Ref and the start of the crawl scene. The start time is five seconds ahead,
            // so the run is scheduled as timed commands.
            File.WriteAllText(Path.Combine(fixture.Root, "playlist.xml"), "<RenderControl>" + Playlist("file", 30, "h0").Replace("</Ref></Refs></Scene><Scene id=\"crawl\"", "</Ref>" + loop + "</Refs></Scene><Scene id=\"crawl\"") +
                "<RunPlaylist id=\"file\" startTime=\"" + At(DateTime.UtcNow.AddSeconds(5)) + "\"/></RenderControl>");
            // The files run one after the other in separate processes, with bad.xml first.
            foreach (string file in new[] { "bad.xml", "playlist.xml" })
            {
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallTree.Programs, "SELREFEN.RenderController.exe") + "\" " + file)
                {
                    WorkingDirectory = fixture.Root,
                    UseShellExecute = false
                };
                // Makes Mono resolve file paths without regard to case.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process p = Process.Start(info))
                {
                    // The process must exit within 60 seconds.
                    Assert.True(p.WaitForExit(60000), "the RenderController did not exit after " + file);
                    Assert.Equal(0, p.ExitCode);
                }
            }

            // The working directory is Root, so the controller's log is under Root/Logs.
            Assert.Contains("Error processing RenderControl document bad.xml", File.ReadAllText(Path.Combine(fixture.Root, "Logs", "RenderController.log")));
            var log = fixture.Engine.Log;
            // The headline row as the engine receives it, with inner quotes doubled in the log.
            Assert.Contains(log, l => l.Contains("headlines[h0] = {{text = \"\"h0\"\";}};"));
            // Each LocalImageSequence field becomes a SET on the imageClip function at tree path
            // 1/3 from the ref name, followed by one init INVOKE.
            foreach (string clip in new[] { "imageLoadFileName SET /cuts/loop.vln", "sStartTime SET 2025_06_01_12:20", "sEndTime SET 2025_06_01_12:30", "init INVOKE" })
                Assert.Contains(log, l => l.Contains("*TREE*1/3*FUNCTION*imageClip*" + clip));
            // Both the scene show and the later clear of layer 1 reach the engine as timed
            // commands, and the scenes are unloaded before the process exits.
            Assert.Contains(log, l => l.Contains("timed command") && l.Contains("runs: RENDERER*1*OBJECT SET SCENE*#"));
            Assert.Contains(log, l => l.Contains("runs: RENDERER*1*OBJECT SET =>"));
            Assert.Contains(log, l => l.Contains(" UNLOAD"));
        }

        [Fact]
        public void WindowsLoadRunUpdateAndClearOnTheEngine()
        {
            PlaylistManager plm = fixture.Manager;
            // Baseline counts for the shared log.
            int loads = Count("SCENE*crawl LOAD"), deletes = Count("MAIN*GLOBAL*TIMED_COMMAND DELETE"), data = Count("ControlDPObject*input SET temp=\"\"72\"\";");
            plm.LoadPlaylist("p1", Element(Playlist("p1", 60, "h1")), false);
            Assert.True(plm.PlaylistActive("p1"));
            Assert.Equal(loads + 1, Count("SCENE*crawl LOAD"));
            Assert.Equal(data + 1, Count("ControlDPObject*input SET temp=\"\"72\"\";"));

            // Run: the scenes follow each other on layer 1, which is cleared at the end.
            DateTime start = DateTime.UtcNow.AddSeconds(20);
            plm.RunPlaylist("p1", Element("<RunPlaylist id=\"p1\" startTime=\"" + At(start) + "\"/>"), false);
            var shows = fixture.Engine.PendingTimedCommands.Where(t => t.Command.StartsWith("RENDERER*1*OBJECT SET")).OrderBy(t => t.Due).ToList();
            // The three entries are the weather scene at start, the crawl scene after 60 frames
            // and the clear after 90. The offsets show 30 frames per second: 60 frames is 2.0 s
            // and 90 frames is 3.0 s, each with 0.05 s tolerance.
            Assert.Equal(3, shows.Count);
            Assert.StartsWith("RENDERER*1*OBJECT SET SCENE*#", shows[0].Command);
            Assert.StartsWith("RENDERER*1*OBJECT SET SCENE*#", shows[1].Command);
            Assert.NotEqual(shows[0].Command, shows[1].Command);
            Assert.Equal("RENDERER*1*OBJECT SET", shows[2].Command);
            Assert.InRange((shows[0].Due - start).TotalSeconds, -0.05, 0.05);
            Assert.InRange((shows[1].Due - start).TotalSeconds, 1.95, 2.05);
            Assert.InRange((shows[2].Due - start).TotalSeconds, 2.95, 3.05);
            int scheduled = fixture.Engine.PendingTimedCommands.Count;

            // The same windows with new data update the scroller on air, on a layer that allows it.
            Config.RenderLayerUpdateList.Add("1");
            try
            {
                // Same window and durations with only a new headline: the crawl's data source is
                // set on air. No scene is reloaded and no timed command is added or removed.
                plm.LoadPlaylist("p1", Element(Playlist("p1", 60, "h2")), false);
                Assert.Contains(fixture.Engine.Log, l => l.Contains("*source SET ") && l.Contains("headlines[h2]"));
                Assert.Equal(loads + 1, Count("SCENE*crawl LOAD"));
                Assert.Equal(scheduled, fixture.Engine.PendingTimedCommands.Count);

                // Other windows replace it: its timed commands are deleted and its scenes unloaded.
                plm.LoadPlaylist("p1", Element(Playlist("p1", 90, "h3")), false);
                Assert.Empty(fixture.Engine.PendingTimedCommands);
                Assert.Equal(deletes + scheduled, Count("MAIN*GLOBAL*TIMED_COMMAND DELETE"));
                Assert.Equal(loads + 2, Count("SCENE*crawl LOAD"));
                Assert.True(plm.PlaylistActive("p1"));
            }
            finally
            {
                Config.RenderLayerUpdateList.Remove("1");
            }

            // A cancel in the future drops what comes later and clears the layer then.
            start = DateTime.UtcNow.AddSeconds(20);
            plm.RunPlaylist("p1", Element("<RunPlaylist id=\"p1\" startTime=\"" + At(start) + "\"/>"), false);
            DateTime cancel = start.AddSeconds(1);
            plm.CancelPlaylist("p1", Element("<CancelPlaylist id=\"p1\" startTime=\"" + At(cancel) + "\"/>"));
            var pending = fixture.Engine.PendingTimedCommands;
            Assert.DoesNotContain(pending, t => (t.Due - cancel).TotalSeconds > 0.05);
            Assert.Contains(pending, t => t.Command == "RENDERER*1*OBJECT SET" && Math.Abs((t.Due - cancel).TotalSeconds) < 0.05);

            int unloads = Count(" UNLOAD");
            plm.UnloadPlaylist("p1", null);
            Assert.False(plm.PlaylistActive("p1"));
            // One UNLOAD for each of the playlist's two scenes.
            Assert.Equal(unloads + 2, Count(" UNLOAD"));
        }

        [Fact]
        public void DataReferenceNamesHaveFourParts()
        {
            IRenderingEngine engine = fixture.Manager.Engine;
            // For a name of the form type.data.container.name and the template "1/1.Item", the
            // template source is the ref's own container 1/2, the destination is 1/1, and Name is
            // the ref name with the key h1 appended.
            var table = (GalvavikDataTable)engine.DataReferenceFactory("DataTable.headlines.1/2.Item", "Headline", "h1", "1/1.Item");
            Assert.Equal(new[] { "DataTable", "headlines", "1/2", "1/2", "1/1", "Item", "DataTable.headlines.1/2.Item.h1" },
                new[] { table.RefType, table.RefData, table.RefContainer, table.TemplateSource, table.TemplateDestination, table.TemplateName, table.Name });
            // With a null template the reference is not a template.
            var data = (GalvavikDataObject)engine.DataReferenceFactory("DataObject.1.1/2.", "LocalObservation", "KATL", null);
            Assert.Equal("1/2", data.RefContainer);
            Assert.False(data.IsTemplate);
            Assert.IsType<GalvavikPlaylistScrollerRef>(engine.DataReferenceFactory("PlaylistScroller.1.1/3.", "LocalPlaylistScroller", "k", null));
            // Clone keeps the concrete reference type.
            Assert.Equal("GalvavikExternalImage", engine.DataReferenceFactory("ExternalImage.1.1/3.", "LocalImage", "k", null).Clone().GetType().Name);

            // A name without its trailing dot and an unknown first part Movie throw
            // ApplicationException; a template without a name part after its path throws
            // ArgumentException.
            Assert.Throws<ApplicationException>(() => engine.DataReferenceFactory("DataObject.1.1/2", "t", "k", null));
            Assert.Throws<ApplicationException>(() => engine.DataReferenceFactory("Movie.1.1/2.", "t", "k", null));
            Assert.Throws<ArgumentException>(() => engine.DataReferenceFactory("DataTable.t.1/2.Item", "t", "k", "1/1"));
        }

        [Fact]
        public void APlaylistScrollerListsWhatItsIntroAndOutroLeaveVisible()
        {
            // The layout for the list scene: a text scroller at 1/3 over the list data table, with
            // 50 frames of delay offset at the start and 20 frames of lead-out offset.
            File.WriteAllText(Path.Combine(Config.GalvavikSceneRoot, "list_SceneLayout.xml"), "<SceneLayout><PlaylistScrollers>" +
                "<PlaylistScroller path=\"1/3\" timeline=\"Default\" dataTable=\"list\" offset=\"0\" scrollType=\"text\" delay=\"0\" delayOffset=\"50\" leadOutDelay=\"1\"" +
                " leadOutDelayOffset=\"20\" delayVisibilityFrames=\"0\" initialTransitionFrames=\"0\" finalTruncatedFrames=\"0\" repeatedItemCount=\"0\"/></PlaylistScrollers>" +
                "<Timeline name=\"Default\" start=\"0\" duration=\"300\"><Animation path=\"1/3\"/></Timeline></SceneLayout>");
            string scroller = "<Scene id=\"list\" path=\"list\"><Refs><Ref name=\"PlaylistScroller.1.1/3.\" type=\"LocalPlaylistScroller\" resolvedKey=\"k\"><LocalPlaylistScroller><scroll>name</scroll></LocalPlaylistScroller></Ref></Refs></Scene>";
            // The crawl scene stays defined, but the sequence shows the list scene in its place.
            Func<string, string> withScroller = id => Playlist(id, 60, "h1").Replace("</Scenes>", scroller + "</Scenes>")
                .Replace("<SceneRef sceneId=\"crawl\" duration=\"30\"/>", "<SceneRef sceneId=\"list\" duration=\"30\"/>");
            PlaylistManager plm = fixture.Manager;

            // 50 intro frames, and the last scene (30 frames) and 20 frames as outro: the weather
            // item's 60 frames have 50 hidden at the start and the other 10 at the end.
            plm.LoadPlaylist("ps", Element(withScroller("ps")), false);
            Assert.True(plm.PlaylistActive("ps"));
            // With the first 50 frames hidden at the start and the last 10 at the end, the weather
            // item contributes no row.
            Assert.DoesNotContain(fixture.Engine.Log, l => l.Contains("list[ps_1]"));
            plm.UnloadPlaylist("ps", null);

            // A scroller whose scroll window has no scenes loads with an empty list.
            plm.LoadPlaylist("empty", Element(withScroller("empty")
                .Replace("<Window id=\"1\">", "<Window id=\"2\"><SceneSequence/></Window><Window id=\"1\" scrollWindow=\"2\">")), false);
            Assert.Contains(fixture.Engine.Log, l => l.Contains("list[empty_0]"));
            plm.UnloadPlaylist("empty", null);
        }

        [Fact]
        public void ATimerAMonthAheadIsScheduled()
        {
            // The test passes as long as Start and Stop accept a due time thirty days away without
            // throwing.
            var timer = new RenderControllerTimer(new DateTimeFrames(DateTime.UtcNow.AddDays(30)), true);
            timer.Start();
            timer.Stop();
        }

        [Fact]
        public void ALostEngineLinkResetsThePlaylistManager()
        {
            PlaylistManager plm = fixture.Manager;
            plm.LoadPlaylist("lost", Element(Playlist("lost", 30, "h1")), false);
            Assert.True(plm.PlaylistActive("lost"));
            int sessions = Count("connected from");

            // After the engine drops its connections, the next load throws and the manager resets,
            // so neither the old nor the new playlist stays active.
            fixture.Engine.DropClients();
            Assert.ThrowsAny<Exception>(() => plm.LoadPlaylist("next", Element(Playlist("next", 30, "h1")), false));
            Assert.False(plm.PlaylistActive("lost"));
            Assert.False(plm.PlaylistActive("next"));

            // The next load opens a new engine session, which shows as exactly one more "connected
            // from" line.
            plm.LoadPlaylist("next", Element(Playlist("next", 30, "h1")), false);
            Assert.True(plm.PlaylistActive("next"));
            Assert.Equal(sessions + 1, Count("connected from"));
            plm.UnloadPlaylist("next", null);
        }
    }
}
