/*
 * A clip audio reference whose load step is the single-clip one unchanged. Only the DataTable
 * "value" entry is measured and written to the vocalClip0 keys, and Clone keeps this type.
 */
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using SELREFEN.SE.Audio;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    public class GalvavikMultipleClipAudio : GalvavikSingleClipAudio
    {
        public GalvavikMultipleClipAudio(string name, string type, string key, string template) :
            base(name, type, key, template)
        {
        }

        public GalvavikMultipleClipAudio(GalvavikMultipleClipAudio v) :
            base(v)
        { }

        public override object Clone()
        {
            return (new GalvavikMultipleClipAudio(this));
        }

        public override void ExecuteLoadCommands()
        {
            base.ExecuteLoadCommands();
        }
    }
}
