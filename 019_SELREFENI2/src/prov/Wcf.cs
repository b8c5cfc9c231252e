/*
 * Provisioning client over WCF net.tcp. StartServer hosts this class as the
 * IStarProvisioningClient callback endpoint. CallProvisionerGlobal and CallProvisionerHeadend then
 * ask the remote provisioner for content and pass a ConnectionInfo pointing back at that endpoint,
 * and each request blocks on the shared static AutoResetEvent until a Store callback signals it.
 * Each callback downloads the listed files into TEMP_FOLDER and forwards them to the local
 * Executioner service as command strings: bundles through stageStarBundle, and data files through
 * storeData, with zip archives unpacked so that each entry is sent on its own. StartServer and
 * TEMP_FOLDER must be set up before the provisioner is called, because the waits have no timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;

using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.SE.Util;
using SELREFEN.SE.WCFContracts.StarProvision;
using SELREFEN.I2.WCF;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

namespace prov
{
    public class Wcf : IStarProvisioningClient
    {
        #region Constants
        /// <summary>
        /// The Executioner always runs on the local machine at this fixed port.
        /// </summary>
        private const string EXECUTIONER_WCF = "net.tcp://localhost:8082/ExecutionerWCFService/";
        /// <summary>
        /// The {0} placeholder takes a host and {1} a port; the provisioner address uses
        /// remotePort, and the callback address uses localPort.
        /// </summary>
        private const string PROVISIONER_WCF = "net.tcp://{0}:{1}/Prov";
        private const string PROVCLIENT_WCF = "net.tcp://{0}:{1}/ProvClient";
        #endregion
        #region Member Variables
        public static ServiceHost serviceHost;
        private static int remotePort = 13001;
        private static int localPort = 13999;
        public static GlobalType globalType;
        private enum FileType { Data, Bundle };
        public enum GlobalType { MANAGED, CONTENT, DATA, ALL }
        /// <summary>
        /// Starts unsignalled, and each Set releases one WaitOne. A callback that arrives while
        /// nobody is waiting leaves the event set, so the next WaitOne returns at once.
        /// </summary>
        private static AutoResetEvent are = new AutoResetEvent(false);
        public static string TEMP_FOLDER;
        /// <summary>
        /// Applied to the send, receive, open and close timeouts of the callback host and of every
        /// proxy, so it must be changed before StartServer or CreateProxy runs to take effect
        /// there.
        /// </summary>
        public static double TIMEOUT = 180;  //in minutes
        #endregion

        #region Callback Methods
        /// <summary>
        /// WCF creates Wcf instances itself when callbacks arrive, which is why the state shared
        /// with the static callers lives in static fields. Signalling in finally releases the
        /// waiting caller even if the download or the Executioner calls throw.
        /// </summary>
        public void StoreContentBundles(string universe, StarProvisioningResult result)
        {
            Logger.Info("Starting StoreContentBundles");
            try
            {
                var receivedFiles = StoreData(result);
                ShowFiles("Received File", receivedFiles);
                Logger.Info("Received Content Bundles");
                CallExecutioner(receivedFiles, FileType.Bundle);
            }
            finally
            {
                are.Set();
            }
        }

        public void StoreDataFiles(StarProvisioningResult result)
        {
            Logger.Info("Starting StoreDataFiles");
            try
            {
                var receivedFiles = StoreData(result);
                ShowFiles("Received File", receivedFiles);
                Logger.Info("Received Data Files");
                CallExecutioner(receivedFiles, FileType.Data);
            }
            finally
            {
                are.Set();
            }
        }

        /// <summary>
        /// Managed bundles go through the same Bundle path as content bundles; headendId is only
        /// part of the contract signature.
        /// </summary>
        public void StoreManagedBundle(string headendId, StarProvisioningResult result)
        {
            Logger.Info("Starting StoreManagedBundle");
            try
            {
                var receivedFiles = StoreData(result);
                ShowFiles("Received File", receivedFiles);
                Logger.Info("Received Managed Bundles");
                CallExecutioner(receivedFiles, FileType.Bundle);
            }
            finally
            {
                are.Set();
            }
        }
        #endregion

        private void ShowFiles(string msg, IList<string> receivedFiles)
        {
            foreach (string file in receivedFiles)
                Logger.Info("{0} {1}", msg, file);
        }

        /// <summary>
        /// Returns the local paths of the files that downloaded successfully, or an empty list when
        /// the result is null or reports failure, so callers always get a list they can iterate.
        /// </summary>
        private IList<string> StoreData(StarProvisioningResult result)
        {
            if (result == null)
            {
                Logger.Info("Result is null, cannot continue");
                return new List<string>();
            }

            if (!result.Succeeded)
            {
                Logger.Info("Did not succeed getting bundles with message {0}", result.Message);
                return new List<string>();
            }

            Logger.Info("Succeeded getting server listing, starting download, success message: {0}", result.Message);
            ShowFiles("Listed file", result.Files);

            
            List<string> downloadedFiles = new List<string>();
            result.Files.ToList().ForEach(f =>
                {
                    // Only the file name of each listed path is kept, so two listed paths with the
                    // same name map to one local file.
                    string file = Path.Combine(TEMP_FOLDER, Path.GetFileName(f));
                    try
                    {
                        // Exceptions are caught per file, so one failed download does not stop the
                        // rest; a file counts as downloaded only when the call returns true.
                        if (SELREFEN.I2.Util.Ftp.DownloadFile(f, file, true))
                            downloadedFiles.Add(file);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to download file {0} with exception {1}", f, e);
                    }
                });

            // For example, with 5 files listed and 3 downloaded, the log reads "5 files were
            // requested; 3 were downloaded and 2 were not."
            if (downloadedFiles.Count == result.Files.Length)
                Logger.Info("Finished download");
            else
                Logger.Error("{0} files were requested; {1} were downloaded and {2} were not.",
                    result.Files.Length,
                    downloadedFiles.Count,
                    result.Files.Length - downloadedFiles.Count
                    );

            return downloadedFiles;
        }

        /// <summary>
        /// Builds the callback listener with no security and an Int32.MaxValue message limit, so
        /// large file listings fit in one message.
        /// </summary>
        public static void StartServer(string localIp)
        {
            Logger.Info("Starting Listening Server");
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None, false);
            binding.MaxReceivedMessageSize = Int32.MaxValue;
            binding.SendTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.CloseTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.OpenTimeout = TimeSpan.FromMinutes(TIMEOUT);
            Uri address = new Uri(String.Format(PROVCLIENT_WCF, localIp, localPort));
            // Given an empty base-address list, the endpoint relies on its absolute address built
            // from localIp and localPort.
            serviceHost = new ServiceHost(typeof(Wcf), new Uri[] {});
            serviceHost.AddServiceEndpoint(typeof(IStarProvisioningClient), binding, address);
            serviceHost.Faulted += new System.EventHandler(serviceHost_Faulted);
            serviceHost.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(serviceHost_UnknownMessageReceived);

            serviceHost.Open();
            Logger.Info("Listening Server Opened");
        }

        static void serviceHost_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            Logger.Error("Unkown message received");
        }

        static void serviceHost_Faulted(object sender, EventArgs e)
        {
            Logger.Error("Service Host Faulted");
        }

        /// <summary>
        /// Sends a single command string; headendId is inserted verbatim between the parentheses.
        /// </summary>
        public static void BootstrapStarBundle(string headendId)
        {
            Logger.Info("Bootstrapping Client with Headend Id {0}", headendId);
            // Passing true gives the default NetTcpBinding for the Executioner, whereas the
            // provisioner proxies use no security.
            var proxy = CreateProxy<IExecutioner>(EXECUTIONER_WCF, true);
            proxy.Execute(string.Format("bootstrapStarBundle(HeadendId={0})", headendId));
        }

        public static void BootstrapFlag(string flag)
        {
            Logger.Info("Bootstrapping Client with StarFlag {0}", flag);
            var proxy = CreateProxy<IExecutioner>(EXECUTIONER_WCF, true);
            proxy.Execute(string.Format("bootstrapStarFlags(Flag={0})", flag));
        }

        /// <summary>
        /// With ALL, the requests go in the order managed, content, data, and each one waits for
        /// its callback before the next is sent.
        /// </summary>
        public static void CallProvisionerGlobal(string localIp, string remoteIp, string universe, GlobalType globalType)
        {
            Logger.Info("Calling Provisioner Global");
            // Tells the provisioner where to call back; Service "ProvClient" and localPort must
            // match the path and port that StartServer listens on.
            ConnectionInfo connInfo = new ConnectionInfo()
            {
                ConnectionType = ConnectionType.NetTcp,
                Host = localIp,
                Port = localPort,
                Service = "ProvClient"
            };

            IStarProvisioning client;
            // Each request gets a fresh proxy, so a proxy faulted by an earlier request is not
            // reused.
            if (globalType == GlobalType.MANAGED || globalType == GlobalType.ALL)
            {
                Logger.Info("Calling Get Managed");
                client = CreateProxy<IStarProvisioning>(String.Format(PROVISIONER_WCF, remoteIp, remotePort), false);
                client.GetManagedBundleByUniverse(universe, connInfo);
                Logger.Info("Finished making Get Managed call, Waiting");
                // Waits with no timeout; if no Store callback arrives, this thread blocks
                // indefinitely.
                are.WaitOne();
            }
            if (globalType == GlobalType.CONTENT || globalType == GlobalType.ALL)
            {
                Logger.Info("Calling Get Content");
                client = CreateProxy<IStarProvisioning>(String.Format(PROVISIONER_WCF, remoteIp, remotePort), false);
                Logger.Info("Made Content CreateProxy");
                client.GetContentBundle(universe, connInfo);
                Logger.Info("Finished making Get Content call, Waiting");
                are.WaitOne();
            }
            if (globalType == GlobalType.DATA || globalType == GlobalType.ALL)
            {
                Logger.Info("Calling Get Data");
                client = CreateProxy<IStarProvisioning>(String.Format(PROVISIONER_WCF, remoteIp, remotePort), false);
                client.GetDataFiles(universe, connInfo);
                Logger.Info("Finished making Get Data call, Waiting");
                are.WaitOne();
            }

            Logger.Info("Finished Calling Provisioner Global");
        }

        /// <summary>
        /// Makes one managed-bundle request by headend and one wait, released by
        /// StoreManagedBundle.
        /// </summary>
        public static void CallProvisionerHeadend(string localIp, string remoteIp, string headendId)
        {
            Logger.Info("Calling Provisioner Headend");
            var proxy = CreateProxy<IStarProvisioning>(String.Format(PROVISIONER_WCF, remoteIp, remotePort), false);
            
            ConnectionInfo connInfo = new ConnectionInfo()
            {
                ConnectionType = ConnectionType.NetTcp,
                Host = localIp,
                Port = localPort,
                Service = "ProvClient"
            };
            Logger.Info("Calling Get Managed");
            proxy.GetManagedBundleByHeadend(headendId, connInfo);
            are.WaitOne();
            
            Logger.Info("Finished Calling Provisioner Headend");
        }

        /// <summary>
        /// A plain request and response with no callback, so nothing waits on the event here.
        /// </summary>
        public static string GetHeadendId(string localIp, string remoteIp, string headendId)
        {
            Logger.Info("Calling GetHeadendId with Id: {0}", headendId);
            
            var proxy = CreateProxy<IStarProvisioning>(String.Format(PROVISIONER_WCF, remoteIp, remotePort), false);

            return proxy.GetHeadendId(headendId);
        }

        /// <summary>
        /// Creates one proxy for the batch and rebuilds it before any file if it has faulted, so a
        /// communication failure on one file does not break the rest.
        /// </summary>
        static void CallExecutioner(IList<string> receivedFiles, FileType fileType)
        {
            Logger.Info("Calling Executioner");
            var proxy = CreateProxy<IExecutioner>(EXECUTIONER_WCF, true);

            foreach (string file in receivedFiles)
            {
                if (((ICommunicationObject)proxy).State == CommunicationState.Faulted)
                    proxy = CreateProxy<IExecutioner>(EXECUTIONER_WCF, true);
                Logger.Info("Processing File {0}", file);
                switch (fileType)
                {
                    case FileType.Bundle:
                        Logger.Info("Calling Stage Star Bundle with File {0}", file);
                        // Only timeout and communication errors are caught here; any other
                        // exception ends the loop and rises to the callback's finally block.
                        try
                        {
                            proxy.Execute(string.Format("stageStarBundle(File={0})", file));
                        }
                        catch (TimeoutException e)
                        {
                            Logger.Error("Timeout exception talking to Executioner {0}", e);
                        }
                        catch (CommunicationException e)
                        {
                            Logger.Error("Communication exception talking to Executioner {0}", e);
                        }
                        break;

                    case FileType.Data:
                        // For data files the choice rests on the extension alone: zip archives are
                        // unpacked first, and anything else is sent as it is.
                        if (FileIsArchive(file))
                        {
                            Logger.Info("Extracting Archive {0}", file);
                            ExtractAndSend(proxy, file);
                        }
                        else
                        {
                            SendStoreData(proxy, file);
                        }
                        break;

                    default:
                        Logger.Info("Unknown type");
                        break;
                }
            }

            Logger.Info("Finished Calling Executioner");
        }

        /// <summary>
        /// Writes each file entry of the archive to a temporary path under TEMP_FOLDER and sends
        /// it. Every extracted file is deleted only after the loop ends or throws.
        /// </summary>
        static void ExtractAndSend(IExecutioner proxy, string dataBundle)
        {
            using (ZipFile zf = new ZipFile(dataBundle))
            {
                List<string> extracted = new List<string>();
                try
                {
                    foreach (ZipEntry entry in zf)
                    {
                        // Directory entries are skipped, since only file entries have content to
                        // send.
                        if (entry.IsFile)
                        {
                            // The path is added to extracted before it is written, so a partly
                            // written file is still deleted.
                            var filename = Toolbox.GetTempFileName(TEMP_FOLDER, Path.GetFileName(entry.Name));
                            extracted.Add(filename);
                            using (var fs = File.OpenWrite(filename))
                            {
                                Toolbox.CopyStream(zf.GetInputStream(entry), fs);
                            }

                            // Rebuilding the proxy here replaces only this method's copy;
                            // CallExecutioner checks its own proxy again before the next file.
                            if (((ICommunicationObject)proxy).State == CommunicationState.Faulted)
                                proxy = CreateProxy<IExecutioner>(EXECUTIONER_WCF, true);
                            SendStoreData(proxy, filename);
                        }
                    }
                }
                finally
                {
                    foreach (string file in extracted)
                        File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Logs timeout and communication errors and returns normally, so one failed storeData call
        /// does not stop the other files.
        /// </summary>
        static void SendStoreData(IExecutioner proxy, string dataFile)
        {
            Logger.Info("Sending file {0} to I2", dataFile);
            try
            {
                proxy.Execute(string.Format("storeData(File={0})", dataFile));
            }
            catch (TimeoutException e)
            {
                Logger.Error("Timeout exception talking to Executioner {0}", e);
            }
            catch (CommunicationException e)
            {
                Logger.Error("Communication exception talking to Executioner {0}", e);
            }
        }

        /// <summary>
        /// The comparison is case-sensitive for these two spellings only; a file ending in ".Zip"
        /// is treated as a plain data file.
        /// </summary>
        static bool FileIsArchive(string file)
        {
            if (Path.GetExtension(file) == ".zip" || Path.GetExtension(file) == ".ZIP")
                return true;
            return false;
        }

        /// <summary>
        /// Builds a channel to addr. A true flag swaps in the default NetTcpBinding, and a false
        /// flag keeps security off; either way the binding gets the TIMEOUT values and an
        /// Int32.MaxValue message limit.
        /// </summary>
        private static T CreateProxy<T>(string addr, bool securityMode)
        {
            var endpointAddress = new EndpointAddress(addr);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None, false);
            if (securityMode)
                binding = new NetTcpBinding();

            Logger.Info("Setting timeout value to {0} minutes, if this operation does not complete within alotted time, it will be aborted", TIMEOUT);
            binding.MaxReceivedMessageSize = Int32.MaxValue;
            binding.SendTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.CloseTimeout = TimeSpan.FromMinutes(TIMEOUT);
            binding.OpenTimeout = TimeSpan.FromMinutes(TIMEOUT);

            // The channel opens on its first call, so connection errors appear at the first
            // Execute or provisioner call rather than here.
            var channelFactory = new ChannelFactory<T>(binding, endpointAddress);
            return channelFactory.CreateChannel();
        }
    }
}
