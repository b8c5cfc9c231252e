/*
 * Runs headend provisioning as queued jobs. provisionHeadendJob drives run, which starts a WCF
 * server on the back-channel address, asks the provisioner for the headend id, bootstraps the star
 * bundle and calls the provisioner; the job then closes the host, moves the log and may queue a
 * service restart. changeHeadendIdJob reads an old and a new id from an XML file and checks the
 * old one against the machine's id through validateHeadendId before bootstrapping the new id.
 * replyToIBoss parses a response document and completes the command through JobCommon.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.FS;
using SELREFEN.I2.FS.StarBundle;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.FS
{
    /// <summary>
    /// Handles registering of job handlers for provisioning commands
    /// </summary>
    public static class ProvisionHeadend
    {

        // run the provisioning, fairly imperative as if we are a script or something
        // returns whether provisioning succeeded and whether the service should restart
        internal static Tuple<bool, bool> run(string headendId, string tempFile, string outFile)
        {
            try
            {
                // if we have a file, log to it as well
                if (!String.IsNullOrEmpty(outFile))
                {
                    // Output goes to the temp file only when a final output path is given;
                    // provisionHeadendJob later moves that temp file onto the output path.
                    global::prov.Logger.logFile = tempFile;
                }

                global::prov.Wcf.TEMP_FOLDER = Config.VolatileRoot;

                string backChannelIP = NetworkManagementTools.GetIP("BackChannel");
                // The empty flag file marks provisioning as in progress; it is deleted only after
                // the provisioner call returns, so an exception leaves it in place.
                File.WriteAllText(Config.ProvisioningFlagPath, "");
                // The server must be listening on the back-channel address before the provisioner
                // is contacted, since that address is passed to GetHeadendId and
                // CallProvisionerHeadend.
                global::prov.Wcf.StartServer(backChannelIP);

                string iBossProvisionerAddress = Config.IBossProvisionerAddress;
                // The id resolved here, not the headendId argument, is the one the bootstrap and
                // provisioner call use.
                string selrefenHeadendId = global::prov.Wcf.GetHeadendId(backChannelIP, iBossProvisionerAddress, headendId);

                global::prov.Wcf.BootstrapStarBundle(selrefenHeadendId);
                global::prov.Wcf.CallProvisionerHeadend(backChannelIP, iBossProvisionerAddress, selrefenHeadendId);
                File.Delete(Config.ProvisioningFlagPath);

                bool provisioned = Config.MachineIsProvisioned();
                // Both items come from the same check, so a provisioned machine yields (true,
                // true): success and a restart request together.
                return new Tuple<bool, bool>(provisioned, provisioned);
            }
            catch (Exception ex)
            {
                global::prov.Logger.Error(ex.ToString());
                // Any failure in the steps above is logged and reported as (false, false), so no
                // restart is queued.
                return new Tuple<bool, bool>(false, false);
            }
        }


        [JobFactory("provisionHeadend", JobQueue.Provisioning)]
        [JobFactorySummary("Provision headend", "Retreives files from iBoss that are specific to this headend")]
        [JobFactorySecurity(JobSecurityLevel.Medium)]
        public static void provisionHeadendJob(
            JobContext context,
            [JobFuncParameter("HeadendId", "")] string headendId,
            [JobFuncParameter("Path to output file name.", "")] string file)
        {
            string tempFile = Toolbox.GetTempFileName(Config.VolatileRoot, "provision");
            var result = ProvisionHeadend.run(headendId, tempFile, file);
            bool success = result.Item1;
            bool restartService = result.Item2;

            // do a cleanup of I2Service's service host
            var host = global::prov.Wcf.serviceHost;
            if (host != null)
            {
                global::prov.Logger.Info("Closing Service");

                // The host started by run is closed whether or not provisioning succeeded.
                global::prov.Wcf.serviceHost.Close();

                global::prov.Logger.Info("Closed Service");
            }
            if (success)
                global::prov.Logger.Info("SUCCESS! Finished provisioning...");
            else
                global::prov.Logger.Error("ERRORS! Errors encountered during provision, please check the above log for more info...");

            // move temp log to real log file
            if (!String.IsNullOrEmpty(file))
            {
                // Deleting first lets File.Move succeed, as it throws when the destination already
                // exists.
                File.Delete(file);
                File.Move(tempFile, file);
            }

            if (restartService)
            {
                JobCommon.enqueJob("restartI2Service");
            }
        }


        // returns whether the headendid's are the same
        internal static Tuple<bool, string> validateHeadendId(string headendId)
        {
            var currentHeadendId = new MachineConfigManager().GetHeadendId();
            // The comparison is ordinal and case-sensitive: "HE01" and "he01" do not match, and
            // the message names both ids.
            if (!String.Equals(currentHeadendId, headendId))
            {
                string newMessage = String.Format("Current Headend {0} does not match the passed in headend {1}", currentHeadendId, headendId);
                return new Tuple<bool, string>(false, newMessage);
            }
            else
            {
                return new Tuple<bool, string>(true, "");
            }
        }

        // bootstrap on success
        internal static Tuple<bool, XmlDocument> handleChange(XmlDocument doc, string headendId)
        {
            try
            {
                StarBundleJobs.bootstrapStarBundle(new JobContext(), headendId);
                return new Tuple<bool, XmlDocument>(true, doc);
            }
            catch (Exception ex)
            {
                // The exception message becomes the single entry of an F# list passed to
                // appendErrorNodes, and that call's tuple is returned in place of (true, doc).
                return JobCommon.appendErrorNodes(doc.DocumentElement, ListModule.OfSeq(new String[1] { ex.Message }));
            }
        }

        [JobFactory("replyToIBoss", JobQueue.Provisioning)]
        [JobFactorySummary("Send reply to IBoss", "Sends a command reply back to IBoss.")]
        [JobFactorySecurity(JobSecurityLevel.Medium)]
        public static void replyToIBoss(
            JobContext context,
            [JobFuncParameter("IBOSS command ID.", "", true)] string commandId,
            [JobFuncParameter("Success or failure of the action.", true)] bool success,
            [JobFuncParameter("Response Document.", "")] string response)
        {
            XmlDocument responseDoc = new XmlDocument();
            try
            {
                responseDoc.LoadXml(response);
            }
            catch (Exception e1)
            {
                // The parse error is rethrown with the original as inner exception, so
                // completeCommand is never reached with an unparsed document.
                throw new Exception(String.Format("Loading response document failed with {0}", e1.Message), e1);
            }
            XmlDocument result = JobCommon.completeCommand(commandId, success, responseDoc);
        }

        [JobFactory("changeHeadendId", JobQueue.Provisioning)]
        [JobFactorySummary("Change Headend", "Changes headend to new value, validating that the current headend is equal to OldHeadendId")]
        [JobFactorySecurity(JobSecurityLevel.Medium)]
        public static void changeHeadendIdJob(
            JobContext context,
            [JobFuncParameter("Path to filename containing old and new headend id's.", "")] string file)
        {
            // load in file
            XmlDocument doc = SETools.LoadXmlDocument(file, SeqModule.Empty<string>());

            // strong typed headend id's
            string oldHeadendId = doc.DocumentElement.Attributes["oldHeadendId"].Value;
            // Both ids are attributes of the root element; if either is absent the indexer yields
            // null and reading Value throws before anything changes.
            string newHeadendId = doc.DocumentElement.Attributes["newHeadendId"].Value;

            FSharpFunc<string, string>.InvokeFast(
                JobCommon.logf<FSharpFunc<string, FSharpFunc<string, Unit>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, Unit, string, Unit, Tuple<string, string>>("Got old headend id %s and new headend id %s")), 
                oldHeadendId, 
                newHeadendId);

            // validate against the current headend
            var result = validateHeadendId(oldHeadendId);
            // The bootstrap and restart run only when the old id equals the machine's current id;
            // otherwise only a warning is logged.
            if (result.Item1 == true)
            {
                // try to change the headend
                StarBundleJobs.bootstrapStarBundle(new JobContext(), newHeadendId);

                // reboot I2Service
                JobCommon.enqueJob("restartI2Service");
            }
            else
            {
                Log.Warning(result.Item2);
            }

        }
    }
}
