using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using SELREFEN.I2.MsgFeeder.WCF;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using ServiceModel = System.ServiceModel.Syndication;

namespace SELREFEN.I2.MsgFeeder {

    /// <summary>
    /// Service app that serves the feed directories over a WCF web endpoint and deletes superseded
    /// message files before each feed request.
    /// </summary>
    public class MsgFeederApp : I2App {
        /// <summary>
        /// Fallback path, replaced in Setup by the Routine ingester's folder when one is
        /// configured.
        /// </summary>
        private string fileDir = @"C:\Program Files\SELREFEN\i2\Volatile\MsgIngester-7787\";		// per RGW10 configuration
        private WebServiceWCFTask wcf;

        public static new MsgFeederApp Instance {
            get {
                return ( MsgFeederApp ) instance;
            }
        }

        protected override void Setup( string[] args ) {
            LogFileName = "MsgFeeder";
            RemotingPort = "13008";
            base.Setup( args );

            // default data type is "Routine" as AddEdit.mat comparing
            // Note: config described as Multicast is actually DataNotify now, which contains the folder info.
            foreach ( Multicast mcast in Config.MsgIngesterMulticastConfigs ) {
                if ( mcast.Name == "Routine" ) {
                    string volatileRoot = ( mcast.AltVolatileRoot ) ? Config.AltVolatileRoot : Config.VolatileRoot;
                    // The port number makes each ingester folder distinct, for example
                    // MsgIngester-7787.
                    fileDir = Path.Combine( volatileRoot, string.Format( @"MsgIngester-{0}\", mcast.Port ) );
                    break;
                }
            }

            // load the InterestList
            MsgFeederInterestList.Load( Path.Combine( Config.RootPath, @"Config\MsgFeederInterestList.xml" ) );

            // WCF syndicated feed service
            try {
				// Per WCF specification and common sense, the ReceiveTimeout must be greater than SendTimeout + OpenTimeout
				WebHttpBinding binding = new WebHttpBinding() {
					ReceiveTimeout = TimeSpan.MaxValue,
					SendTimeout = TimeSpan.MaxValue,
					OpenTimeout = TimeSpan.FromMinutes( 10.0 ),		// keep same as client.Open timeout
					CloseTimeout = TimeSpan.FromMinutes( 10.0 )
				};
                // A failure to host the service is only logged, so the app keeps running without a
                // feed endpoint.
                wcf = new WebServiceWCFTask( typeof( MsgFeederWCFService ), typeof( IMsgFeeder ), Config.MsgFeeder.RemotingUriHTTP, binding );
                TaskManager.StartTask( wcf );
                Log.Info( "Msg Feeder App - Atom Feed Service running..." );
            }
            catch ( Exception ex ) {
                Log.Error( "MsgFeeder exception: {0}", ex.Message );
            }
        }

        /// <summary>
        /// Cleanup the feed directory: as the I2M files keep coming, we need to delete the older ones (intermediate updates are not necessary).
        /// The original messages will always be generated in configured time point (ex, every 3 minutes), so it needs some busyLoop time, and there are two conditions:
        /// 1) the RT2I table normal operations, where there can be at least 4 messages per 4 minutes: the BERecord updates at 0/2 minutes, the BEUrgent updates at 0/3 minutes;
        /// 2) the RT2I table abnormal operations, where there can be no BEUrgent message in the feed directory, so the cleanup will be done after 10 minutes in the last BERecord.
        /// 
        /// Thus in the first condition, a task event cannot be used and an incremental data accessing is required.
        /// </summary>
        /// <param name="dir">the assigned directory</param>
        /// <param name="feedType">the feed type</param>
        private void cleanupFeedDir( string dir, string feedType ) {
            try {
                DirectoryInfo dirInfo = new DirectoryInfo( dir );
                FileInfo[] files = dirInfo.GetFiles();

                // XXX.Delete will delete the file only without empty directories
                // These I2M_*_.xml should be removed:
                FileInfo[] fileList = dirInfo.GetFiles( "*.i2m" );
                // With no .i2m files there is no reference time, so nothing is deleted, including
                // other file types.
                if ( fileList.Count() == 0 ) {
                    Log.Debug( "MsgFeeder Feed Dir Cleanup: Nothing to clean up." );
                    return;
                }
                FileInfo fileLast = fileList.OrderByDescending( f => f.LastWriteTime ).First();
                Log.Debug( "{0} created at {1}", fileLast.FullName, fileLast.LastWriteTime );

                // find the matched batchIntervalSeconds
                TimeSpan tsBatch = TimeSpan.FromMinutes( 5.0 );
                XmlNodeList nodes = Config.MsgFeederNode.SelectNodes( "DataType" );
                foreach ( XmlNode node in nodes ) {
                    if ( node.InnerText == feedType ) {
                        tsBatch = TimeSpan.FromSeconds( Convert.ToDouble( node.Attributes[ "batchIntervalSeconds" ].Value ) );
                    }
                }

                foreach ( FileInfo file in files ) {
                    // Ages are measured against the newest .i2m file, not the clock, so a stalled
                    // feed keeps its last batch.
                    if ( fileLast.LastWriteTime - file.LastWriteTime > tsBatch ) {
                        // delete my own intermediate BERecord
                        // as I understand it the during normal operation, we are supposed to have BEUrgent generated every 3 minutes unless the BEUrgent file is full. My processing of the alerts uses the BEUrgent and BERecord alerts
                        if ( feedType == "BEUrgent" || feedType== "BERecord" || feedType == "TropicalAdvisory") {
                            // wait 4 seconds for access to the fies (in order to load on my sandbox)
                            if ( file.LastAccessTime - file.LastWriteTime < TimeSpan.FromSeconds( 4.0 ) )
                                continue;
                        }
                        file.Delete();
                        Log.Debug( "Delete file: {0} of {1}m:{2}s older", file.FullName, tsBatch.Minutes, tsBatch.Seconds );
                    }
                }
            }
            catch ( Exception ex ) {
                Log.Error( "MsgFeeder Feed Dir Cleanup: {0}", ex.Message );
            }
        }

        /// <summary>
        /// Returns null for a type not listed in the config. Cleanup runs before reading, so each
        /// request serves only the files still within the batch window.
        /// </summary>
        public ServiceModel.Atom10FeedFormatter GetFeed( string feedType ) {
            if ( Config.MsgFeederDataTypes.Contains( feedType ) ) {
                string targetDir = fileDir + string.Format( @"..\twcfeeds\{0}\", feedType );
                cleanupFeedDir( targetDir, feedType );
				if ( feedType == "BEUrgent" && Config.MsgFeederDataTypes.Contains( "BERecord" ) ) {
                    // BEUrgent should also cleanup BERecord, which is the sub-set data of BEUrgent.
                    string bErecordDir = fileDir + string.Format( @"..\twcfeeds\BERecord\" );
                    cleanupFeedDir( bErecordDir, "BERecord" );
                }
                return new SELREFENSyndicationFeed() { feedType = feedType, feedDir = targetDir }.GetAtomFeed();
            }
            Log.Error( "MsgFeederApp - GetFeed - Requested feed type not supported: {0}", feedType );
            return null;
        }
    }
}
