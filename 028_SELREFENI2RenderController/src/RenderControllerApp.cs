using System;
using System.IO;
using System.ServiceModel;
using System.Threading;

using SELREFEN.I2.RenderController.WCF;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.SE.Util.Zip;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.RenderController
{
    /// <summary>
    /// Runs the render control and its WCF host; when given a playlist file, it plays it once and
    /// then stops all tasks.
    /// </summary>
    public sealed class RenderControllerApp : I2App
    {
        /// <summary>
        /// reference to RenderControl Task
        /// </summary>
        private RenderControl renderControl;

        /// <summary>
        /// reference to WCF Task
        /// </summary>
        private WCFTask wcf;

        public RenderControllerApp() : base(true) { }

        /// <summary>
        /// Setup
        /// </summary>
        /// <param name="args"></param>
        protected override void Setup(string[] args)
        {
            string playlist = null;
            // A single existing file not named I2AppConfig.xml (in any case) is taken as a
            // playlist, and the arguments are replaced so the default configuration still loads.
            if (args.Length == 1 && File.Exists(args[0]) && !args[0].ToLower().EndsWith("i2appconfig.xml"))
            {
                // allow passing in playlist file as command argument
                playlist = args[0];
                // Relative path, resolved against the current working directory.
                args = new string[] { "/c", "Config\\I2AppConfig.xml" };
            }

            // set the log filename to be "RenderController"
            LogFileName = "RenderController";

            // set the remoting port to "13001"
            // remoting is no longer used, but this is here so that the I2 configuration can properly be parsed in I2App.Startup
            RemotingPort = "13001";

            // Config is used only after this call, which gets the possibly replaced arguments.
            base.Setup(args);

            // RenderControl Task
            renderControl = new RenderControl();

            // set up the WCF host
            NetTcpBinding wt = new NetTcpBinding();
            // MaxValue keeps idle client sessions from being dropped by the receive timeout.
            wt.ReceiveTimeout = TimeSpan.MaxValue;

            wcf = new WCFTask(typeof(RenderControllerWCFService), typeof(IRenderController), Config.RenderController.RemotingUri, wt);

            TaskManager.StartTask(renderControl);
            TaskManager.StartTask(wcf);

            if (playlist != null)
            {

                // The extension match is case-sensitive; any other extension runs nothing, but the
                // code still waits and stops all tasks below.
                if (Path.GetExtension(playlist) == ".zip")
                {

                    // deploy the new playlist and any resources
                    ZipUtility zipUtility = new ZipUtility(playlist);

                    try
                    {
                        zipUtility.ExtractAll(Config.RenderControlDocsRoot);
                        // The archive must hold playlist.xml at its root.
                        renderControl.ProcessDoc(Path.Combine(Config.RenderControlDocsRoot, "playlist.xml"));

                    }
                    finally
                    {
                        if (zipUtility != null) zipUtility.Dispose();
                    }
                }
                else if (Path.GetExtension(playlist) == ".xml")
                {
                    renderControl.ProcessDoc(playlist);
                }

                // wait until playlist is complete
                while (renderControl.PlaylistRunning) Thread.Sleep(1000);

                // In playlist mode the app ends its tasks once the playlist stops running, which
                // is checked once a second.
                TaskManager.StopAllTasks();
            }
        }

        /// <summary>
        /// Shutdown
        /// </summary>
        protected override void Shutdown()
        {
            base.Shutdown();

            // Close the board and Shutdown
            TSIIBoard.Instance.Shutdown();
        }
    }
}
