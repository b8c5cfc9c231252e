/*
 * Configuration-side description of a log handler that sends each entry as a UDP datagram; host,
 * port and service name are plain settable values that Make passes, in that order, to the runtime
 * handler's constructor.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ComponentModel;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Sends log entry as a UDP datagram.")]
    public class UdpSendLogHandler : LogHandler
    {
        private string hostName = null;
        [Description("Host name where datagrams should be sent.")]
        public string HostName
        {
            get { return this.hostName; }
            set { this.hostName = value; }
        }

        /// <summary>
        /// Used when the configuration sets no port; hostName and serviceName start as null
        /// instead.
        /// </summary>
        private int port = 4092;
        [Description("Port where datagrams should be sent.")]
        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        public string serviceName = null;
        [Description("Name of service that will receive UDP Log Messages.")]
        public string ServiceName
        {
            get { return this.serviceName; }
            set { this.serviceName = value; }
        }

        public override SELREFEN.Util.Logging.Log.IHandler Make()
        {
            return base.Make(new SELREFEN.Util.Logging.UdpSendLogHandler(this.hostName, this.port, this.serviceName));
        }
    }
}
