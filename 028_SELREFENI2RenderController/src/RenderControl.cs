/*
 * Runs the render controller as a task. XML control documents arrive by file path, are either
 * queued on a job processor or processed directly, and each is dispatched element by element to
 * the playlist manager. Start publishes the running instance in a static field and builds the
 * playlist manager on a Galvavik engine before starting the job processor. Stop clears that field
 * under the shared Locker, which callers also take before using Instance. When remote rendering is
 * configured as a producer, every document is also forwarded to the remote producer after local
 * handling.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.RenderController.RemoteRenderProducer;
using SELREFEN.I2.RenderController.Galvavik;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.JobFactories;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.RenderController
{
    public class RenderControl : AbstractTask
    {
        /// <summary>
        /// Guards reads and clears of instance. Callers outside this class lock it through Locker,
        /// so Instance cannot be cleared between their null check and their call.
        /// </summary>
        private static object locker = new object();

        private static RenderControl instance;

        public static RenderControl Instance { get { return instance; } }
        public static object Locker { get { return locker; } }

        private JobProcessor processor = new JobProcessor();
        private TaskManager taskManager = new TaskManager();
        /// <summary>
        /// The queue name and job name link EnqueueDoc's work requests to RenderControllerJob
        /// through the factory set up in the constructor.
        /// </summary>
        private static readonly string queueName = "RenderController";
        private static readonly string workReq = "processDoc";
        private PlaylistManager plm;
        private RemoteRenderProducer.RemoteRenderProducer remoteRenderProducer = null;

        public RenderControl()
        {
            // A producer is created only when the RemoteRender config has a Producer child whose
            // text is exactly "true"; otherwise documents are handled locally only.
            if (Config.RemoteRender != null)
            {
                XmlNode node = Config.RemoteRender.SelectSingleNode("Producer");
                if (node != null && node.InnerText == "true")
                {
                    this.remoteRenderProducer = new SELREFEN.I2.RenderController.RemoteRenderProducer.RemoteRenderProducer(Config.RemoteRender);
                }
            }

            this.processor.AddJobQueue(queueName);
            
            JobTypeFactoryDictionary renderJobFactory = new JobTypeFactoryDictionary();
            renderJobFactory.Add(workReq, queueName, typeof(RenderControllerJob)); 
            this.processor.AddJobFactory(renderJobFactory);
        }
		public override void Start()
		{
		    instance = this;
			base.Start();
			
            plm = PlaylistManager.Init(new GalvavikEngine());
            if (Config.PerformanceMonitorEnabled)
            {
                taskManager.StartTask(new GalvavikPerfListener(GalvavikConnection.Instance().PerfPort));
            }

            Log.Info("RenderController Started");
            this.SignalStart();
            // The processor starts last, after plm exists, so no queued job reaches ProcessDoc
            // before the playlist manager is set.
            taskManager.StartTask(processor);
		}
		
		public override void Stop()
		{
            // Tasks are stopped before the instance is cleared.
            taskManager.StopAllTasks();
            lock (Locker)
            {
                instance = null;
            }
			base.Stop();
			this.SignalStop();
		}
		
        public RenderingEngines.Playlist GetPlaylist(string id)
        {
            return plm.GetPlaylist(id);
        }

        public bool PlaylistRunning
        {
            get { return plm.PlaylistRunning; }
        }

        /// <summary>
        /// Synchronized, so only one document is processed at a time on this instance. Matching
        /// elements are handled in document order. An exception stops the remaining elements and
        /// propagates to the caller, but the finally block still forwards the whole document to the
        /// remote producer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ProcessDoc(XmlDocument doc, DateTime queueTime)
        {
            var docEl = doc.DocumentElement;

            // When a producer is present, load and run tell the playlist manager to pass the
            // playlist on to the consumer.
            bool passPlaylistToConsumer = (this.remoteRenderProducer != null); 

            try
            {
                foreach (XmlElement el in docEl.SelectNodes("LoadPlaylist|RunPlaylist|CancelPlaylist|UnloadPlaylist|UpdateGalvavikDpFiles|ParsePlaylist"))
                {
                    string id = XmlUtil.GetAttr(el, "id");
                    switch (el.Name)
                    {
                        case "LoadPlaylist":
                            plm.LoadPlaylist(id, el, passPlaylistToConsumer);
                            break;
                        case "RunPlaylist":
                            plm.RunPlaylist(id, el, passPlaylistToConsumer);
                            break;
                        case "CancelPlaylist":
                            plm.CancelPlaylist(id, el);
                            break;
                        case "UnloadPlaylist":
                            plm.UnloadPlaylist(id, el);
                            break;
                        case "UpdateGalvavikDpFiles":
                            plm.UpdateGalvavikDpFiles(id, el);
                            break;
                        case "ParsePlaylist":
                            // When RenderProducer receives the Playlist, it will parse it, 
                            // then send it on to RenderConsumer.
                            // RenderConsumer, being a remote instance of RenderController, 
                            // will parse it as any (enqueued) RenderControl doc must be 
                            // parsed before it can be run.
                            plm.LoadPlaylist(id, el, true);
                            break;
                    }
                }
            }
            finally
            {
                // Every RenderControl document is passed on to the remote producer
                if (this.remoteRenderProducer != null) 
                {
                    this.remoteRenderProducer.ProcessDoc(doc, queueTime);
                }
            }
        }
        
        /**
         * Enqueue the request for processing by the
         * JobProcessor.
         */
       public void EnqueueDoc(string xmlFile)
       {
            // Builds a work request whose job name and RenderControllerFile parameter match what
            // the constructor's factory maps to RenderControllerJob. Failures are logged and not
            // rethrown, so the caller gets no signal that the file was not queued.
            try {
               WorkRequest workReq = new WorkRequest();
               workReq.JobName = RenderControl.workReq;
               workReq.Parameters["RenderControllerFile"] = xmlFile;
               processor.Enqueue(workReq);
            } catch (Exception ex)
            {
               SELREFEN.Util.Logging.Log.Error("error enqueueing file: {0}, {1}\n{2}", xmlFile, ex.Message, ex);
            }
       }

        public bool PlaylistActive(string id)
        {
            return plm.PlaylistActive(id);
        }
       
        /**
         * Process File directly
         */
        public void ProcessDoc(string xmlFile)
        {
            // Uses the current UTC time as the queue time.
            this.ProcessDoc(xmlFile, DateTime.UtcNow);
        }

        /**
         * This is for queued docs (as decided by EnqueueDoc).
         */
        public void ProcessDoc(string xmlFile, DateTime queueTime)
        {
            XmlDocument doc = null;
            try
            {
                // Loads the file with the Playlist.xsd path under Config.XmlSchemaRoot; any load
                // or processing exception is logged with the file name and swallowed.
                doc = SETools.LoadXmlDocument(xmlFile, Path.Combine(Config.XmlSchemaRoot, "Playlist.xsd"));
                 
                this.ProcessDoc(doc, queueTime);
            } catch (Exception e)
            {
                Log.Error("Error processing RenderControl document {0}. Reason: {1}", xmlFile, e);
            }
        }
    }
}
