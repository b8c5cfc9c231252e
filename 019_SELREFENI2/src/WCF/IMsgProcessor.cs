using System.ServiceModel;

namespace SELREFEN.I2.WCF
{
    /// <summary>
    /// Defines the WCF service contract for the MsgProcessor service type
    /// </summary>
    [ServiceContract()]
    public interface IMsgProcessor
    {
        /// <summary>
        /// Process the msg document in the xml file supplied
        /// </summary>
        /// <param name="msgFile"></param>
        [OperationContract(IsOneWay = true)]
        void ProcessMsg(string msgFile);

        /// <summary>
        /// Process the msg document in the xml file supplied
        /// </summary>
        /// <param name="msgFile"></param>
        [OperationContract(IsOneWay = true)]
        void ProcessHighPriorityMsg(string msgFile);
    }
}
