/*
 * Describes a WCF endpoint as serializable data: GetBinding chooses the binding from
 * ConnectionType, and ToString builds the matching address, so the two together can open a
 * channel.
 */
using System.ServiceModel.Channels;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SELREFEN.SE.WCFContracts.StarProvision
{
    [DataContract]
    public class ConnectionInfo
    {
        [DataMember]
        public string Host { get; set; }
        [DataMember]
        public int Port { get; set; }
        [DataMember]
        public string Service { get; set; }
        [DataMember]
        public ConnectionType ConnectionType { get; set; }

        public Binding GetBinding()
        {
            switch (ConnectionType)
            {
                case ConnectionType.Http:
                    return new BasicHttpBinding();

                case ConnectionType.NetTcp:
                    // Transport security is off and reliable sessions are disabled.
                    return new NetTcpBinding(SecurityMode.None, false);
            }

            // Returned only for a value that is neither named member.
            return null;
        }

        public override string ToString()
        {
            string protocol = ((ConnectionType == ConnectionType.Http) ? "http://" : "net.tcp://");
            return string.Concat(protocol, Host, ":", Port, "/", Service);
        }

    }
}
