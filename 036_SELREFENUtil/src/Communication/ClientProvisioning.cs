/*
 * Declares the WCF service contract through which a caller passes a client id and receives that
 * client's ProvisioningInfo, exposing the one method as a service operation.
 */
using System;

using System.Data.SqlClient;
using System.Runtime.Serialization.Json;

using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

using SELREFEN.Util.Logging;
using SELREFEN.Util.DataContracts;

namespace SELREFEN.Util.Communication
{
    [ServiceContract(Namespace = "http://ServiceHost.example/Services/")]
    public interface ClientProvisioning
    {
        [OperationContract]
        ProvisioningInfo GetProvisioningInfoCollection(Int32 clientId);
    }
}
