// Stands in for ImageCutter.cs until image cutting (OnDemandImageCutter, SELREFEN.SE.GDIImageUtil,
// imagesmooth2) is in the build; this file goes when ImageCutter.cs joins it. DynamicPlaylistEngine
// adds no image data refs to the map dictionary before then, so nothing reaches CutImages.
using System.Collections.Generic;

namespace SELREFEN.I2.PlaylistManagement
{
    internal class ImageCutter
    {
        public static void CutImages(Dictionary<string, DataRef> mDict)
        {
            throw new PlaylistManagementException("Image cutting is not in this build");
        }
    }
}
