/*
 * Contract of one-way Store operations, each taking a StarProvisioningResult keyed by universe or
 * headend ID like the matching requests; StoreDataFiles takes no key.
 */
using System.ServiceModel;
using SELREFEN.SE.WCFContracts.StarProvision;

namespace SELREFEN.SE.WCFContracts.StarProvision
{
    [ServiceContract]
    public interface IStarProvisioningClient
    {
        [OperationContract(IsOneWay = true)]
        void StoreContentBundles(string universe, StarProvisioningResult result);

        [OperationContract(IsOneWay = true)]
        void StoreManagedBundle(string headendId, StarProvisioningResult result);

        [OperationContract(IsOneWay = true)]
        void StoreDataFiles(StarProvisioningResult result);
    }
}
