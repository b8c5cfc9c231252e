using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace TsiiDriverPostConfig
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
                Console.WriteLine("You must supply the IP address, and name of the TS_II_NDIS nic\ne.g. \"203.0.113.200 T2 ASI Data\"\n");
            else
            {
                string ip = args[0];
                string iface = args[1];

                IPAddress parsedIp;
                // Rejects an unparsable address or a name containing a double quote, because the
                // name is wrapped in quotes inside the netsh arguments.
                if (ip == null || !IPAddress.TryParse(ip, out parsedIp) || iface == null || iface.IndexOf('"') >= 0)
                {
                    Console.WriteLine("Invalid IP address or nic name.");
                    return;
                }
                // Passes the parsed address's normalized text to the tools rather than the raw
                // argument.
                ip = parsedIp.ToString();

                try
                {
                    Console.WriteLine("Saving current network configuration...");
                    Process.Start("cmd.exe", "/c netsh.exe interface dump > c:\\networkCfg.dat");
                    Thread.Sleep(5000);

                    Console.WriteLine("Configuring SELREFEN NDIS Nic with static ip: {0}", ip);
                    string cmd = "interface ip set address \"" + iface + "\" static " + ip + " 255.255.0.0";
                    Console.WriteLine("iface: {0}", cmd);
                    Process.Start("netsh.exe", cmd);

                    // Gives the address change time to finish, because the route uses this same
                    // address as its gateway.
                    Thread.Sleep(20000);

                    Console.WriteLine("Adding permanent route 224.1.1.77");
                    Process.Start("route.exe", "-p add 224.1.1.77 " + ip);
                    Thread.Sleep(2000);

                    Console.WriteLine("SELREFEN NDIS Nic/Driver configuration complete...");
                    Thread.Sleep(2000);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Exception: {0}", exc.Message);
                }

            }
        }
    }
}
