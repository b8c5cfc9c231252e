/*
 * Exposes three jobs to the job factory, all on the Jobs1 queue, and each one ends in
 * SendToRenderController. That method wraps a single element in a RenderControl document, saves it
 * under a unique file name and passes the path over NetTcp. loadPres sends the whole generated
 * playlist, while runPres and cancelPres send a small command built by TimedCommand.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Xml;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.I2.WCF;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.Logging;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.I2.Executioner
{
    /// <summary>
    /// The presentation jobs: loadPres builds the playlist of a flavor from the stored data and
    /// hands it to the RenderController; runPres and cancelPres tell it when to run or cancel it.
    /// The documents go to the RenderController as files under RenderControlDocsRoot, the way its
    /// IRenderController.ProcessDoc takes them.
    /// </summary>
    public static class PresentationJobs
    {
        [JobFactory("loadPres", JobQueue.Jobs1)]
        [JobFactorySummary("Load Presentation", "Builds the playlist of a flavor and loads it in the RenderController.", JobCategory.PlaylistManagement)]
        public static XmlDocument loadPres(JobContext context,
            [JobFuncParameter("Presentation id.", "")] string presentationId,
            [JobFuncParameter("Flavor.", "")] string flavor,
            [JobFuncParameter("Duration in frames.", 0)] int duration,
            [JobFuncParameter("Iteration of a reload-and-repeat presentation.", 0)] int iteration,
            [JobFuncParameter("Logo.", "")] string logo,
            [JobFuncParameter("Tag instance id.", "")] string tagInstanceId)
        {
            // An empty logo or tag instance id becomes null, so PlaylistParameters receives null
            // rather than "" when the value was not given.
            var parameters = new PlaylistParameters(presentationId, flavor, duration, iteration,
                string.IsNullOrEmpty(logo) ? null : logo, string.IsNullOrEmpty(tagInstanceId) ? null : tagInstanceId);
            var builder = new PlaylistBuilder(new DataAccessLayer(), context, parameters);
            XmlDocument playlist = builder.GeneratePlaylist();
            // A null playlist is not a failure in itself. A cleanup playlist from the builder is
            // still sent first. A copy split then ends the job with a null result, and only when
            // neither applies does the job throw.
            if (playlist == null)
            {
                if (builder.CleanupPlaylist != null)
                {
                    SendToRenderController(builder.CleanupPlaylist.DocumentElement);
                }
                if (builder.CopySplitWasGenerated)
                {
                    Log.Info("loadPres {0}: a copy split was loaded for flavor {1}", presentationId, flavor);
                    return null;
                }
                throw new Exception(string.Format("No playlist could be generated for presentation '{0}', flavor '{1}'", presentationId, flavor));
            }
            // The playlist is sent before it is returned, so an error while saving or sending
            // makes the job fail with no result.
            SendToRenderController(playlist.DocumentElement);
            return playlist;
        }

        [JobFactory("runPres", JobQueue.Jobs1)]
        [JobFactorySummary("Run Presentation", "Runs a loaded presentation at a time (UTC, MM/dd/yyyy HH:mm:ss:ff).", JobCategory.PlaylistManagement)]
        public static void runPres(JobContext context,
            [JobFuncParameter("Presentation id.", "")] string presentationId,
            [JobFuncParameter("Start time.", "")] string startTime)
        {
            SendToRenderController(TimedCommand("RunPlaylist", presentationId, startTime));
        }

        [JobFactory("cancelPres", JobQueue.Jobs1)]
        [JobFactorySummary("Cancel Presentation", "Cancels a presentation at a time (UTC, MM/dd/yyyy HH:mm:ss:ff).", JobCategory.PlaylistManagement)]
        public static void cancelPres(JobContext context,
            [JobFuncParameter("Presentation id.", "")] string presentationId,
            [JobFuncParameter("Cancel time.", "")] string startTime)
        {
            SendToRenderController(TimedCommand("CancelPlaylist", presentationId, startTime));
        }

        private static XmlElement TimedCommand(string name, string presentationId, string startTime)
        {
            // An empty id throws before any file is written or anything is sent.
            if (string.IsNullOrEmpty(presentationId))
            {
                throw new ArgumentException("PresentationId required");
            }
            var doc = new XmlDocument();
            XmlElement command = doc.CreateElement(name);
            command.SetAttribute("id", presentationId);
            // With id "P1", RunPlaylist gives <RunPlaylist id="P1" startTime="..."/>; when
            // startTime is empty the attribute is left out.
            if (!string.IsNullOrEmpty(startTime))
            {
                command.SetAttribute("startTime", startTime);
            }
            doc.AppendChild(command);
            return command;
        }

        /// <summary>
        /// Writes the command into a render control document and asks the RenderController to
        /// process it.
        /// </summary>
        private static void SendToRenderController(XmlElement command)
        {
            var doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("RenderControl"));
            // The element comes from another document, so it is copied in with ImportNode (deep,
            // including its children) rather than appended directly.
            root.AppendChild(doc.ImportNode(command, true));
            Directory.CreateDirectory(Config.RenderControlDocsRoot);
            // A RunPlaylist for "P1" gives "RunPlaylist_P1_" followed by 32 hex digits and ".xml".
            // The Guid keeps repeated commands for the same presentation from overwriting each
            // other. A playlist contributes its root element name and its id attribute, which is
            // empty when absent. The full path means the path sent does not depend on this
            // process's current directory.
            string file = Path.GetFullPath(Path.Combine(Config.RenderControlDocsRoot,
                string.Format("{0}_{1}_{2:N}.xml", command.Name, command.GetAttribute("id"), Guid.NewGuid())));
            // The file must exist before the call, because ProcessDoc receives only its path.
            doc.Save(file);

            var factory = new ChannelFactory<IRenderController>(new NetTcpBinding(), new EndpointAddress(Config.RenderController.RemotingUri));
            try
            {
                factory.CreateChannel().ProcessDoc(file);
                Log.Info("{0} {1} sent to the RenderController as {2}", command.Name, command.GetAttribute("id"), file);
            }
            finally
            {
                // Close runs whether ProcessDoc succeeds or throws; an exception still reaches the
                // job, and the saved file stays on disk.
                factory.Close();
            }
        }
    }
}
