/*
 * Measures an audio clip named by the DataTable "value" entry and records the result in DataTable.
 * On success, vocalClip0 gets the name as given and vocalClip0Length gets its duration in seconds.
 * On failure, both keys are set to empty strings. Without a "value" entry, DataTable is left
 * untouched.
 */
using System;
using System.Data;
using System.IO;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using SELREFEN.SE.Audio;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    public class GalvavikSingleClipAudio : GalvavikDataReference
    {
        public GalvavikSingleClipAudio(string name, string type, string key, string template) :
            base(name, type, key, template)
        {
        }

        public GalvavikSingleClipAudio(GalvavikSingleClipAudio v) :
            base(v)
        { }

        public override object Clone()
        {
            return (new GalvavikSingleClipAudio(this));
        }

        public override void ExecuteLoadCommands()
        {
            if (DataTable.ContainsKey("value"))
            {
                string fullPath = DataTable["value"];

                // Relative names are resolved under the data root only for loading; vocalClip0
                // still receives the unresolved text.
                if (!System.IO.Path.IsPathRooted(fullPath))
                    fullPath = System.IO.Path.Combine(Config.GalvavikDataRoot, fullPath);

                bool fileLoadError = false;
                double totalTime = 0;

                try
                {
                    AudioComposer myAudioCompose = new AudioComposer();
                    myAudioCompose.AddClip(fullPath);
                    totalTime = myAudioCompose.TotalTime.TotalSeconds;
                }
                catch (Exception e)
                {
                    // Any failure while loading or measuring is logged and produces the
                    // empty-string result instead of propagating.
                    Log.Error("Error loading audio clip: {0}", e.Message);
                    fileLoadError = true;
                }

                if (fileLoadError)
                {
                    DataTable["vocalClip0"] = "";
                    DataTable["vocalClip0Length"] = "";
                }
                else
                {
                    DataTable["vocalClip0"] = DataTable["value"];
                    // Formatted with the current culture's default double format, for example
                    // 12.5.
                    DataTable["vocalClip0Length"] = totalTime.ToString();
                }
            }

            base.ExecuteLoadCommands();
        }
    }
}
