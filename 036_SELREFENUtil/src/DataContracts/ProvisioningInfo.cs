/*
 * Carries a collection of provisioning file entries as a data contract, so it can be serialized
 * under a fixed name and namespace.
 */
using System.Runtime.Serialization;

namespace SELREFEN.Util.DataContracts
{
    [DataContract(Namespace = "http://LandeDor/Services/Data", Name = "ProvisioningInfo")]
    public class ProvisioningInfo
    {
        /// <summary>
        /// Starts as an empty collection, so a new instance returns non-null until the setter
        /// replaces it.
        /// </summary>
        private ProvisionFileInfoCollection _files = new ProvisionFileInfoCollection();

        [DataMember]
        public ProvisionFileInfoCollection Files
        {
            get { return this._files; }
            set { this._files = value; }
        }
    }
}
