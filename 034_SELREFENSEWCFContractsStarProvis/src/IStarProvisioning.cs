/*
 * Service contract for provisioning requests: each fetch operation is one-way and carries a
 * ConnectionInfo, while GetHeadendId is the only operation that returns a reply.
 */
using System.ServiceModel;
using SELREFEN.SE.WCFContracts.StarProvision;

namespace SELREFEN.SE.WCFContracts.StarProvision
{
    [ServiceContract]
    public interface IStarProvisioning
    {
        /// <summary>
        /// One-way: the caller gets no reply or fault once the message is sent.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void GetContentBundle(string universe, ConnectionInfo connectionInfo);
        [OperationContract(IsOneWay = true)]
        void GetManagedBundleByHeadend(string headendId, ConnectionInfo connectionInfo);
        [OperationContract(IsOneWay = true)]
        void GetManagedBundleByUniverse(string universe, ConnectionInfo connectionInfo);
        [OperationContract(IsOneWay = true)]
        void GetDataFiles(string universe, ConnectionInfo connectionInfo);

        [OperationContract]
        string GetHeadendId(string headendId);
    }
}
