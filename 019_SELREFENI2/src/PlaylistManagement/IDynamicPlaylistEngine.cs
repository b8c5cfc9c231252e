using System;
using System.Collections.Generic;
using System.Linq;


using SELREFEN.I2.PlaylistManagement;

using SELREFEN.I2.Util.DataAccess;

using SELREFEN.I2.Util;


namespace SELREFEN.I2.PlaylistManagement
{
    public interface IDynamicPlaylistEngine
    {

        /// <summary>
        /// Overload without bucket, icon or map inputs.
        /// </summary>
        PlaylistInfo BuildPlaylist(PlaylistParameters playlistParameters, IEnumerable<String> prodDirs, bool canRepeatProducts, DataAccessLayer data);

        /// <summary>
        /// Given the specified product directories, build a playlist of the given duration
        /// </summary>
        /// <param name="prodDirs">the products to pick from</param>
        /// <param name="bucketList">the counts for all the buckets</param>
        /// <returns></returns>
        PlaylistInfo BuildPlaylist(PlaylistParameters playlistParameters, IEnumerable<String> prodDirs, IEnumerable<String> bucketList,IEnumerable<String> iconList, bool canRepeatProducts, DataAccessLayer data, Dictionary<string,DataRef> mapDict);
    }
}
