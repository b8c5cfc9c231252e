/*
 * Sets a movie clip on the scene and then fills the data object the way GalvavikDataObject does.
 */
using System.Data;
using System.IO;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    public class GalvavikMoGalvavik : GalvavikDataObject
    {
        public GalvavikMoGalvavik(string name, string type, string key, string template) :
            base(name, type, key, template)
        {
        }

        public override void ExecuteLoadCommands()
        {
            // The clip path is clipName joined under the configured movie clip root. Unlike the
            // other references, this command targets the node RefData names.
            string clipUri = Path.Combine(SELREFEN.I2.Util.Config.GalvavikMovieClipRoot, DataTable["clipName"]);

            // send the clip URI command to galvavik
            string cmd = string.Format("{0}*TREE*{1}*FUNCTION*MoGalvavik*ClipURI SET {2}",
                GalvavikScenePath, RefData, clipUri);
            GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

            // The base then runs the template copy, if any, and sends all DataTable entries,
            // clipName included, as input.
            base.ExecuteLoadCommands(); // process the rest of the data objects
        }
    }
}
