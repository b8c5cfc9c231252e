using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SELREFEN.I2.FS
{
    /// <summary>
    /// The addresses of this machine's network interfaces, by interface name.
    /// </summary>
    public static class NetworkManagementTools
    {
        /// <summary>
        /// The IPv4 address of the interface of that name (e.g. "BackChannel").
        /// </summary>
        public static string GetIP(string interfaceName)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Name, interfaceName, StringComparison.OrdinalIgnoreCase));
            if (nic == null)
            {
                throw new Exception(string.Format("There is no network interface named {0}", interfaceName));
            }
            return nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
        }
    }
}
