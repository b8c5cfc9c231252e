using System.ServiceModel;

namespace SELREFEN.I2.WCF
{
    [ServiceContract()]
    public interface IRenderController
    {
        /// <summary>
        /// Processes the playlist document in the xml file supplied
        /// </summary>
        /// <param name="xmlFile"></param>
        [OperationContract( IsOneWay=true)]
        void ProcessDoc(string xmlFile);

        /// <summary>
        /// Return indication of whether the playlist-id is still active
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [OperationContract()]
        bool PlaylistActive(string id);
     }
}
