/*
 * Builds and starts the message ingester application. After the common I2 setup has loaded
 * configuration, it creates one PacketIngester for each configured multicast entry. Each ingester
 * gets a working directory under a volatile root and a group address. For real multicast it also
 * gets an interface and an optional source address. Once all of them are built, they go to the
 * task manager to start, and interface names are turned into IPv4 addresses by
 * IpAddressFromIfString.
 */
using System;
using System.Collections.Generic;
using I2Core = SELREFEN.I2.Util;
using I2WCF = SELREFEN.I2.WCF;
using SELREFEN.I2.Util;
using PerfCounters = SELREFEN.Util.Performance.PerformanceCounterInterface;
using System.Net;
using SELREFEN.Util.Logging;
using SELREFEN.I2;
using System.ServiceModel;
using System.Net.Sockets;
using DgPacket = SELREFEN.Msg.DgPacket;
using SELREFEN.SE.Util.BackChannelEvents;
using System.IO;
using System.Net.NetworkInformation;

namespace SELREFEN.I2.MsgIngester
{
    public class MsgIngesterApp : I2Core.I2App
    {
        /// <summary>
        /// Since we are dealing with a well-known interface name, we can also handle the localhost
        /// conditions.
        /// </summary>
        static IPAddress IpAddressFromIfString(string ifName)
        {

            IPAddress ipAddressTest = null;
            if (IPAddress.TryParse(ifName, out ipAddressTest))
            {
                return (ipAddressTest);
            }

            if (ifName == "")
            {
                return (IPAddress.Loopback);
            }

            if (ifName.ToLower() == "localhost")
            {
                return (IPAddress.Loopback);
            }


            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                if (networkInterface.Name == ifName)
                {
                    IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
                    UnicastIPAddressInformationCollection ips = ipInterfaceProperties.UnicastAddresses;
                    foreach (UnicastIPAddressInformation ip in ips)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            return (ip.Address);
                        }
                    }

                }
            }

            return (null);

        }


        #region I2App

        /// <summary>
        /// LogFileName and RemotingPort are assigned before base.Setup(args) so they are already
        /// set when the common setup runs.
        /// </summary>
        protected override void Setup(string[] args)
        {
            // Common I2 application setup. Loads global configuration.
            LogFileName = "MsgIngester";
            RemotingPort = "13006";
            base.Setup(args);
            Config.LoadOcmOn8ConfigFile();

            List<PacketIngester> ingesters = new List<PacketIngester>();

            foreach (Multicast mcast in Config.MsgIngesterMulticastConfigs)
            {
                string dirRoot = mcast.AltVolatileRoot ? Config.AltVolatileRoot : Config.VolatileRoot;
                // Each ingester works in its own directory named after its port, e.g. port 5000
                // gives "MsgIngester-5000" under the chosen root. The three-argument constructor
                // keeps the default callback, which forwards finished files to the message
                // processor.
                PacketIngester ing = new PacketIngester(Path.Combine(dirRoot, string.Format("MsgIngester-{0}", mcast.Port)), Convert.ToInt32(mcast.Port), mcast.Priority);

                // Addresses beginning with "127" or "local" (any case) are treated as loopback and
                // receive without a multicast join.
                if (mcast.Address.StartsWith("127") || mcast.Address.ToLower().StartsWith("local"))
                {
                    ing.MulticastEnabled = false;
                }
                else
                {
                    ing.MulticastEnabled = true;
                    if (mcast.IfAddress != null)
                    {
                        ing.IfAddr = IpAddressFromIfString(mcast.IfAddress);
                    }
                    else
                    {
                        // With no configured interface, the named interface is tried first, and
                        // loopback is used when it yields no IPv4 address.
                        IPAddress addr = null;
                        // This is the bonded interface for live operations
                        addr = IpAddressFromIfString("TSII ASI Data");
                        if (addr == null)
                            addr = IpAddressFromIfString("localhost");

                        ing.IfAddr = addr;

                    }
                    // A null source gives an any-source group join, while a source address makes
                    // Listen use a source-specific join.
                    if (mcast.SrcAddress == null)
                    {
                        ing.SrcAddr = null;
                    }
                    else
                    {
                        ing.SrcAddress = mcast.SrcAddress;
                    }
                }

                ing.MulticastAddress = mcast.Address;

                ing.Name = mcast.Name;


                ingesters.Add(ing);

            }

            // Ingesters are started only after every configuration entry has been turned into one.
            ingesters.ForEach(t => TaskManager.StartTask(t));

        }
        #endregion

    }
}
