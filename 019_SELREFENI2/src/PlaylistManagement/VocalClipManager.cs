using System.IO;
using System.Xml;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// Builds the vocal clips of the audio data types that AudioConfigRoot defines (one
    /// "dataType.xml" each). Every other data type gives null and is looked up as data. Joining
    /// the clip files needs SELREFEN.SE.Audio, which is not in this build: no definitions ship.
    /// </summary>
    public class VocalClipManager
    {
        public XmlDocument GetAndBuildAudio(string dataType, string key, DataAccessLayer dal)
        {
            if (!File.Exists(Path.Combine(Config.AudioConfigRoot, dataType + ".xml")))
                return null;
            throw new PlaylistManagementException(string.Format("Vocal clips of {0} '{1}' cannot be built: SELREFEN.SE.Audio is not in this build", dataType, key));
        }
    }
}
