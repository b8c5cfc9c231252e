/*
 * The job the processor runs for one queued render control document. It records the UTC time at
 * which it was created and passes that time, together with the file path, to
 * RenderControl.Instance.ProcessDoc.
 */
using System;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController
{
	public class RenderControllerJob : PropertyParamsJob
	{
        private DateTime enqueueTime;
        private string renderControllerFile;
		
		public RenderControllerJob()
		{
            // Captured at construction and passed on as the queue time.
            this.enqueueTime = DateTime.UtcNow;
		}
        
        public string RenderControllerFile {
            get {return this.renderControllerFile;}
            set {this.renderControllerFile = value;}
        }
        
		public override void Run(SELREFEN.Util.JobProcessor.JobContext context)
		{
			Log.Info("Processing render control document {0}", renderControllerFile);
            RenderControl.Instance.ProcessDoc(renderControllerFile, this.enqueueTime);
		}
	}
}
