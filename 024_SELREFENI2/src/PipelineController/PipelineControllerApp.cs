/*
 * Configures the pipeline controller application before passing control to the I2App base: picks a
 * pipeline folder, builds a search path string, then sets the log file name and remoting port
 * before calling base.Setup.
 */
using System.IO;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.PipelineController
{
	public class PipelineControllerApp : I2App
	{
		public static new PipelineControllerApp Instance
		{
			get { return (PipelineControllerApp)instance; }
		}

		protected override void Setup(string[] args)
		{
			bool fakePipeline = true;

			// Set up path to folder for pipeline exe files
			string sw_root = @"C:\Program Files\SELREFEN";
			// fakePipeline is fixed to true here, so the FakePipeline folder is the one always
			// chosen.
			string pipeline = fakePipeline ? "FakePipeline" : "I2JrPipeline";
			string pipelineFolder = Path.Combine(sw_root, pipeline);
			string folder = Path.Combine(sw_root, "SelrefenGstSdk\\bin");

			// Append it to the path environment variable
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
			string oldPath = psi.EnvironmentVariables["path"];
			string newPath = folder + ";" + oldPath;
			// Prepending in two steps puts the pipeline folder ahead of the SDK bin folder, giving
			// pipeline;SDK bin;old path.
			newPath = pipelineFolder + ";" + newPath;
			psi.EnvironmentVariables["path"] = newPath;
			newPath = psi.EnvironmentVariables["path"];

			LogFileName = "PipelineController";
			RemotingPort = "13007";

			base.Setup(args);
		}

        protected override void Stop()
        {
            base.Stop();
        }
	}
}
