using System.Collections.Generic;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// The clip entries that one vocal clip is built from, in order.
    /// </summary>
    public class ClipGroup : List<ClipGroupEntry>
    {
    }
}
