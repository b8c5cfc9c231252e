// Stand-in for the star provisioning server that prov (009) and the provisionHeadend job call:
// hosts IStarProvisioning (034) at net.tcp://localhost:<port>/Prov, lists the files of a folder
// for each request and calls the client back (IStarProvisioningClient at the ConnectionInfo it
// was given) with their ftp:// addresses. The files are served by Debian's python3-pyftpdlib,
// which this program starts (anonymous, read only) on the folder.
//
//   mono StarProvisioningServer.exe <folder> [ftpPort=2121] [port=13001] [ftpHost=127.0.0.1]
//
// <folder>/universe/<universe>/managed/*   GetManagedBundleByUniverse
// <folder>/universe/<universe>/content/*   GetContentBundle
// <folder>/universe/<universe>/data/*      GetDataFiles
// <folder>/headend/<headendId>/managed/*   GetManagedBundleByHeadend
// <folder>/HeadendIds.txt                  GetHeadendId: lines "<id asked for> <headend id>";
//                                          an id not listed is answered as it is
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using SELREFEN.SE.WCFContracts.StarProvision;
using SELREFEN.Util;

namespace StarProvisioningServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StarProvisioning : IStarProvisioning
    {
        private readonly string folder;
        private readonly string ftpRoot;

        public StarProvisioning(string folder, string ftpRoot)
        {
            this.folder = Path.GetFullPath(folder);
            this.ftpRoot = ftpRoot;
        }

        /// <summary>
        /// The files under folder/path as ftp addresses; not succeeded when there are none.
        /// </summary>
        public StarProvisioningResult List(string path)
        {
            string dir = Path.Combine(folder, path);
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
            return new StarProvisioningResult
            {
                Succeeded = files.Length > 0,
                Message = files.Length > 0 ? string.Format("{0} files in {1}", files.Length, path) : string.Format("no files in {0}", path),
                Files = files.Select(f => ftpRoot + path + "/" + Path.GetFileName(f)).ToArray()
            };
        }

        /// <summary>
        /// The calls are one-way: the client is called back once the call has returned.
        /// </summary>
        private static void CallBack(ConnectionInfo connectionInfo, string what, Action<IStarProvisioningClient> call)
        {
            Console.WriteLine("{0} for {1}", what, connectionInfo);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var factory = new ChannelFactory<IStarProvisioningClient>(connectionInfo.GetBinding(), new EndpointAddress(connectionInfo.ToString()));
                try
                {
                    call(factory.CreateChannel());
                    factory.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("calling back {0} failed: {1}", connectionInfo, e.Message);
                    factory.Abort();
                }
            });
        }

        public void GetContentBundle(string universe, ConnectionInfo connectionInfo)
        {
            var result = List("universe/" + universe + "/content");
            CallBack(connectionInfo, result.Message, c => c.StoreContentBundles(universe, result));
        }

        public void GetManagedBundleByHeadend(string headendId, ConnectionInfo connectionInfo)
        {
            var result = List("headend/" + headendId + "/managed");
            CallBack(connectionInfo, result.Message, c => c.StoreManagedBundle(headendId, result));
        }

        public void GetManagedBundleByUniverse(string universe, ConnectionInfo connectionInfo)
        {
            var result = List("universe/" + universe + "/managed");
            CallBack(connectionInfo, result.Message, c => c.StoreManagedBundle(universe, result));
        }

        public void GetDataFiles(string universe, ConnectionInfo connectionInfo)
        {
            var result = List("universe/" + universe + "/data");
            CallBack(connectionInfo, result.Message, c => c.StoreDataFiles(result));
        }

        public string GetHeadendId(string headendId)
        {
            string ids = Path.Combine(folder, "HeadendIds.txt");
            string id = headendId;
            if (File.Exists(ids))
            {
                id = File.ReadAllLines(ids).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length == 2 && p[0] == headendId).Select(p => p[1]).DefaultIfEmpty(headendId).First();
            }
            Console.WriteLine("GetHeadendId {0}: {1}", headendId, id);
            return id;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("StarProvisioningServer <folder> [ftpPort=2121] [port=13001] [ftpHost=127.0.0.1]");
                return;
            }
            string folder = args[0];
            int ftpPort = args.Length > 1 ? int.Parse(args[1]) : 2121;
            int port = args.Length > 2 ? int.Parse(args[2]) : 13001;
            string ftpHost = args.Length > 3 ? args[3] : "127.0.0.1";

            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("-m pyftpdlib -i {0} -p {1} -d \"{2}\"", ftpHost, ftpPort, Path.GetFullPath(folder))) { UseShellExecute = false });
            var host = new ServiceHost(new StarProvisioning(folder, string.Format("ftp://{0}:{1}/", ftpHost, ftpPort)));
            var binding = new NetTcpBinding(SecurityMode.None, false);
            binding.MaxReceivedMessageSize = int.MaxValue;
            host.AddServiceEndpoint(typeof(IStarProvisioning), binding, string.Format("net.tcp://localhost:{0}/Prov", port));
            host.Open();
            Console.WriteLine("StarProvisioning at net.tcp://localhost:{0}/Prov, files at ftp://{1}:{2}/ from {3}", port, ftpHost, ftpPort, folder);

            var stop = new ManualResetEvent(false);
            Toolbox.SetConsoleCtrlHandler(type => stop.Set(), true);
            stop.WaitOne();
            host.Abort();
            ftp.Kill();
        }
    }
}
