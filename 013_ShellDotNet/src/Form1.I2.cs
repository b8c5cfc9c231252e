using System.ServiceModel;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;

namespace ShellDotNet
{
    public partial class Form1
    {
        /// <summary>
        /// Tells the I2 service (II2Service) that the machine shuts down, so that it stops the I2
        /// applications.
        /// </summary>
        private static void CallI2ToStop()
        {
            using (var factory = new ChannelFactory<II2Service>(new NetTcpBinding(), Config.I2Service.RemotingUri))
            {
                factory.CreateChannel().ReceiveShutdownEvent();
            }
        }
    }
}
