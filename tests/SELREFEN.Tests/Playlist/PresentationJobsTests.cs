using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.I2.WCF;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using Xunit;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.Tests.Playlist
{
    public class PresentationJobsTests
    {
        /// <summary>
        /// ServiceHost is given this object as its singleton instance, which WCF only allows with
        /// InstanceContextMode.Single.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class RenderControllerDouble : IRenderController
        {
            public readonly List<XmlDocument> Docs = new List<XmlDocument>();
            public void ProcessDoc(string xmlFile)
            {
                var doc = new XmlDocument();
                doc.Load(xmlFile);
                // Calls arrive on WCF threads while the test thread reads the list, so both sides
                // lock on Docs.
                lock (Docs) Docs.Add(doc);
            }
            /// <summary>
            /// Always reports no active playlist.
            /// </summary>
            public bool PlaylistActive(string id) { return false; }
        }

        [Fact]
        public void PresentationsAreBuiltAndSentToTheRenderController()
        {
            InstallTree.Make();
            var dal = new DataAccessLayer();
            string expires = DateTime.UtcNow.AddHours(1).ToString("yyyyMMddHHmm");
            var obs = new XmlDocument();
            obs.LoadXml("<LocalObs><loc>USGA0028</loc><expires>" + expires + "</expires><temp>75</temp></LocalObs>");
            dal.Store(obs);
            var fc = new XmlDocument();
            fc.LoadXml("<LocalForecast><loc>USGA0028</loc><expires>" + expires + "</expires><hi>80</hi></LocalForecast>");
            dal.Store(fc);

            var renderController = new RenderControllerDouble();
            var host = new ServiceHost(renderController);
            host.AddServiceEndpoint(typeof(IRenderController), new NetTcpBinding(), SELREFEN.I2.Util.Config.RenderController.RemotingUri);
            host.Open();
            var processor = new JobProcessor("test");
            try
            {
                processor.AddJobFactory(new JobFuncFactoryReflection(new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.Executioner.exe") }));
                processor.AddJobQueue(JobQueue.Jobs1.ToString());
                processor.Start();

                processor.EnqueueJobAndWait("loadPres(PresentationId=p1,Flavor=Local,Duration=900,Iteration=0)");
                processor.EnqueueJobAndWait("runPres(PresentationId=p1,StartTime=12/14/2026 10:00:00:00)");
                processor.EnqueueJobAndWait("cancelPres(PresentationId=p1,StartTime=12/14/2026 10:00:20:00)");
                // Only the message is checked, because the exception type that reaches the caller
                // is not fixed here.
                var e = Assert.ThrowsAny<Exception>(() => processor.EnqueueJobAndWait("loadPres(PresentationId=p2,Flavor=NoSuchFlavor,Duration=900)"));
                Assert.Contains("NoSuchFlavor", e.Message);

                // Polls for up to 50 × 100 ms = 5 s, since a delivered document may lag the job's
                // completion; the failed load adds none, so the count must settle at 3.
                for (int i = 0; i < 50 && renderController.Docs.Count < 3; i++) System.Threading.Thread.Sleep(100);
                lock (renderController.Docs)
                {
                    Assert.Equal(3, renderController.Docs.Count);
                    XmlElement load = (XmlElement)renderController.Docs[0].SelectSingleNode("RenderControl/LoadPlaylist");
                    Assert.Equal("p1", load.GetAttribute("id"));
                    Assert.Equal(2, load.SelectNodes("Window/SceneSequence/SceneRef").Count);
                    Assert.NotNull(renderController.Docs[1].SelectSingleNode("RenderControl/RunPlaylist[@id='p1' and @startTime='12/14/2026 10:00:00:00']"));
                    Assert.NotNull(renderController.Docs[2].SelectSingleNode("RenderControl/CancelPlaylist[@id='p1']"));
                }
            }
            finally
            {
                // The processor is stopped before the host is closed, in the finally block, so a
                // failed assertion still frees the port.
                processor.Stop();
                host.Close();
            }
        }
    }
}
