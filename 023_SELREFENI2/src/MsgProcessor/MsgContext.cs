/*
 * Holds per-queue state for the message decode steps: a machine configuration and a property
 * dictionary that caches a WCF proxy to the Executioner service. SendExecutionerWorkRequest sends
 * a work request string through that proxy. When Config.PlatformIsI2STV is set, it instead parses
 * storeData requests and copies the named file into a twcfeeds folder. QueueProperties must be
 * assigned before any send, because the proxy lookup reads it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;
using System.Linq;

using SELREFEN.I2.WCF;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;


namespace SELREFEN.I2.MsgProcessor
{
	public sealed class MsgContext
	{
		private static readonly string ExecutionerProxyPropName = "ExecutionerProxy";


		// hold on to a single instance
		private MachineConfigManager machineConfig = new MachineConfigManager(true);
		/// <summary>
		/// Supplied by the job from its JobContext. It is null until assigned, and
		/// GetExecutionerProxy dereferences it.
		/// </summary>
		private Dictionary<string, object> queueProperties;


		public Dictionary<string, object> QueueProperties
		{
			get { return queueProperties; }
			set { queueProperties = value; }
		}


        public MachineConfigManager MachineConfig
        {
            get { return machineConfig; }
        }


		public void SendExecutionerWorkRequest(string workRequest)
		{
			IExecutioner exec = GetExecutionerProxy();

            if (!Config.PlatformIsI2STV)
            {
                try
                {
                    Log.Debug("SendExecutionerWorkRequest(\"{0}\")", workRequest);
                    exec.ExecuteAsync(workRequest);
                }
                catch (Exception)
                {
                    Log.Error("error communicating with Executioner; resetting connection...");
                    // Dropping the cached proxy makes the next call build a fresh channel, and the
                    // exception still reaches the caller.
                    queueProperties.Remove(ExecutionerProxyPropName);
                    throw;
                }
            }
            else
            //if platform is I2STV, then Copy the message files as well for local feeder testing
            #region I2STV copy message block
            {

                // On this platform only storeData and storePriorityData requests are acted on;
                // other requests do nothing.
                if (workRequest.StartsWith("storeData") || workRequest.StartsWith("storePriorityData"))
                {
                    string headEndDataType;
                    string headEndDataPath;
                    try
                    {
                        Log.Debug("WorkRequest(\"{0}\")", workRequest);
                        //Copy the message files from decal directory to User directories
                        List<string> MsgFeederDataTypes = Config.MsgFeederDataTypes;

                        #region  Parse input "storeData(filename=c:\\path\\messagefile.xml, datatype=ConditionMessages)"
                        // For "storeData(filename=c:\d\m.xml, datatype=ConditionMessages)", the
                        // path is the text between the first '=' and the first ',' (c:\d\m.xml).
                        // The data type is the text between the last '=' and the last ')'
                        // (ConditionMessages). The target becomes
                        // c:\d\..\twcfeeds\ConditionMessages\m.xml.
                        string fullPathName, filename, datatype, directoryName, I2STVfullpathName;

                        //Parse input "storeData(filename=c:\\path\\ConditionMessages_20110110110048_483c48146efb4e14a83c51b399da2d58.xml, datatype=ConditionMessages)"
                        fullPathName = workRequest.Substring(workRequest.IndexOf("=") + 1, workRequest.IndexOf(",") - workRequest.IndexOf("=") - 1);
                        datatype = workRequest.Substring(workRequest.LastIndexOf("=") + 1, workRequest.LastIndexOf(")") - workRequest.LastIndexOf("=") - 1);
                        filename = Path.GetFileName(fullPathName);
                        directoryName = Path.GetDirectoryName(fullPathName) + "\\..\\twcfeeds\\" + datatype;
                        I2STVfullpathName = Path.Combine(directoryName, filename);
                        #endregion

                        string feedsRoot = Path.GetDirectoryName(fullPathName) + "\\..\\twcfeeds";
                        // The data type is joined into the path, so a value such as ..\other
                        // resolves outside feedsRoot and is refused here.
                        if (!IsInsideFolder(feedsRoot, directoryName))
                        {
                            Log.Error("File Copy failed: data type {0} is not a folder under {1}", datatype, feedsRoot);
                        }
                        else if (MsgFeederDataTypes.Any(workRequest.Contains)) //check whether the request names a feeder data type
                        {
                            //create directory
                            if (!Directory.Exists(directoryName))
                            {
                                Directory.CreateDirectory(directoryName);
                            }
                            Log.Debug("Copy file: {0} to {1}", fullPathName, I2STVfullpathName);
                            // Copying needs the request text to contain one of
                            // Config.MsgFeederDataTypes anywhere, not only in datatype. File.Copy
                            // does not overwrite, so an existing target throws and the catch below
                            // logs it.
                            File.Copy(fullPathName, I2STVfullpathName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Copy failures are logged and swallowed here, while the Executioner
                        // branch rethrows.
                        Log.Error("File Copy failed: {0}", ex.Message);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Both paths are made full and given exactly one trailing separator before the prefix
        /// test, ignoring case. So c:\feeds\x counts as inside c:\feeds, but c:\feeds2 does not.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

      


        /// <summary>
        /// Returns the proxy cached in QueueProperties, or else opens a net.tcp channel to
        /// ExecutionerWCFService on localhost port 8082 and caches it, so later sends through that
        /// dictionary reuse one channel.
        /// </summary>
        private IExecutioner GetExecutionerProxy()
		{
			object proxyObj = null;
			IExecutioner retVal = null;
			if (queueProperties.TryGetValue(ExecutionerProxyPropName, out proxyObj))
			{
				retVal = (IExecutioner)proxyObj;
			}
			else
			{
				Log.Info("establishing connection to Executioner...");
				int port = 8082;
				string serviceUrl = string.Format("net.tcp://localhost:{0}/ExecutionerWCFService/", port);
				ChannelFactory<IExecutioner> channelFactory = new ChannelFactory<IExecutioner>(new NetTcpBinding(), serviceUrl);
				retVal = channelFactory.CreateChannel();
				queueProperties[ExecutionerProxyPropName] = retVal;
			}
			return retVal;
		}
	}
}
