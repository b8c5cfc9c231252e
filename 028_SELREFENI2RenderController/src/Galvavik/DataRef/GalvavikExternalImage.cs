/*
 * Data object for an external image that prefixes its "fileName" and "value" entries with the
 * configured image root before the base load logic runs.
 */
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using System.IO;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    class GalvavikExternalImage : GalvavikDataObject
    {
        public GalvavikExternalImage(string name, string type, string key, string template)
            : base(name, type, key, template)
        {
        }

        public GalvavikExternalImage(GalvavikExternalImage v)
            : base(v)
        {
        }

        /// <summary>
        /// Copies through the copy constructor, so the clone keeps this object's concrete type.
        /// </summary>
        public override object Clone()
        {
            return new GalvavikExternalImage(this);
        }

        public override void ExecuteLoadCommands()
        {
            if (DataTable.ContainsKey("fileName"))
            {
                // Path.Combine keeps an already rooted entry unchanged; a relative "a.png" becomes
                // the root plus "a.png".
                DataTable["fileName"] = Path.Combine(Config.GalvavikExternalImageRoot, DataTable["fileName"]);
            }
            if (DataTable.ContainsKey("value"))
            {
                DataTable["value"] = Path.Combine(Config.GalvavikExternalImageRoot, DataTable["value"]);
            }

            // Runs last so the base load steps see the prefixed paths.
            base.ExecuteLoadCommands();
        }
    }
}
