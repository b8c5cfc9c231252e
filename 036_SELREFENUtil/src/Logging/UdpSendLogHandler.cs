using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Threading;

namespace SELREFEN.Util.Logging
{
    /// <summary>
    /// Sends a logging message over udp to sog4.
    /// </summary>
    public class UdpSendLogHandler : AbstractLogHandler
    {
            ///<summary>Creates a UDP log handler for sending data to sogger.</summary>
            ///<param name="hostname">host on which sogger receives</param>
            ///<param name="port">UDP port on that host for sogger to receive</param>
            ///<param name="serviceName">The service name to identify this service in log files. It is useful to include a
            ///descriptive name here so you can identify your service in messages in a centralized log processing system.
            ///Leave blank to use the name of the configuration file.</param>
        public UdpSendLogHandler(string hostname, int port, string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                // With no service name given, the configuration file's name without its extension
                // is used.
                this.serviceName = Path.GetFileNameWithoutExtension(SimpleApp.ConfigFile);
            }
            else
            {
                this.serviceName = serviceName;
            }
            // UdpClient with a host and port connects by default, so each send goes to that
            // endpoint.
            this.udpClient = new UdpClient(hostname, port);
        }

        ///<summary>Sends the log entry to sogger. While the socket would block, the send is retried up to
        /// MaxRetries times, sleeping between attempts; any other socket error is rethrown.</summary>
        override public void Write(XmlDocument doc)
        {
            // The caller's document is changed by this call, because the service attribute is
            // added to it.
            doc.DocumentElement.SetAttribute("service", serviceName);
            Byte[] sendBytes = Encoding.UTF8.GetBytes(doc.DocumentElement.OuterXml);
            uint attempts = 0;
            while (true)
            {
                try
                {
                    this.udpClient.Send(sendBytes, sendBytes.Length);
                }
                catch (SocketException se)
                {
                    // Only WouldBlock is retried. With 40 retries at 300 ms each, a send can stall
                    // the caller for about 12 seconds before the error is rethrown.
                    if (se.SocketErrorCode != SocketError.WouldBlock || ++attempts > MaxRetries) throw;
                    Thread.Sleep(SleepDuration);
                    continue;
                }
                break;
            }
            
        }

        /// <summary>
        /// Sleep duration in millisec between retries
        /// </summary>
        const int SleepDuration = 300;

        /// <summary>
        /// Max number of retries to send a logging notification before giving up
        /// </summary>
        const uint MaxRetries = 40;

        string serviceName;
        UdpClient udpClient;
    }
}
