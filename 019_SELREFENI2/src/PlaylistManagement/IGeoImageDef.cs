/*
 * Declares the type, area, and lower-left and upper-right coordinates that an image definition
 * exposes, as CMRDef implements them.
 */
using System;

namespace SELREFEN.I2.PlaylistManagement
{
    public interface IGeoImageDef
    {
        string Type { get; set; }
        string Area { get; set; }
        float LowerLeftLong { get; set; }
        float LowerLeftLat { get; set; }
        float UpperRightLong { get; set; }
        float UpperRightLat { get; set; }
    }
}
