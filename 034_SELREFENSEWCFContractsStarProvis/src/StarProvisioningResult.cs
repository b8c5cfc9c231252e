/*
 * Outcome payload sent to the Store operations: a success flag, a message and an array of file
 * strings.
 */
using System.Runtime.Serialization;

namespace SELREFEN.SE.WCFContracts.StarProvision
{
    [DataContract]
    public class StarProvisioningResult
    {
        [DataMember]
        public bool Succeeded { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string[] Files { get; set; }
    }
}
