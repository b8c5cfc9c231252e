/*
 * WCF data contract carrying a source and a destination string. Both are DataMember properties, so
 * DataContractSerializer writes them under the contract name and namespace given in the attribute.
 */
using System.Runtime.Serialization;

namespace SELREFEN.Util.DataContracts
{
    [DataContract (
	Namespace="http://LandeDor/Services/Data",
	Name = "ProvisionFileInfo")]
    public class ProvisionFileInfo
    {
        private string _source;
        private string _destination;

        [DataMember]
        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }
        
        [DataMember]
        public string Destination
        {
            get { return _destination; }
            set { _destination = value; }
        }
    }
}
