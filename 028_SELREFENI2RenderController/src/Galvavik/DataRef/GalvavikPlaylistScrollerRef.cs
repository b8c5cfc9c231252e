using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    /// <summary>
    /// The data reference of a playlist scroller; its "scroll" field names what the scroller shows
    /// of each scene (display name or bucket). The scene reads it when it loads the scroller.
    /// </summary>
    public class GalvavikPlaylistScrollerRef : GalvavikDataReference
    {
        public GalvavikPlaylistScrollerRef(string name, string type, string key, string template)
            : base(name, type, key, template)
        {
        }

        public GalvavikPlaylistScrollerRef(GalvavikPlaylistScrollerRef v)
            : base(v)
        {
        }

        public override object Clone()
        {
            return new GalvavikPlaylistScrollerRef(this);
        }
    }
}
