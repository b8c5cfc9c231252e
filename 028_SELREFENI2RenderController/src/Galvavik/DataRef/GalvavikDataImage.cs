namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    /// <summary>
    /// An image data reference; its fields go to the container's data object like any data
    /// object's.
    /// </summary>
    public class GalvavikDataImage : GalvavikDataObject
    {
        public GalvavikDataImage(string name, string type, string key, string template)
            : base(name, type, key, template)
        {
        }
    }
}
