/*
 * Caches one object per file path, built by a caller-supplied loader, and reloads it when the
 * file's last write time moves forward. Get is the only path that loads: it uses GetOrAdd to
 * create an entry, then decides whether to trust that entry, recheck the file, or drop it and loop
 * to load again. SetDirty and SetAllDirty only mark entries, so that the next Get rechecks the
 * file even when alwaysCheckExpired is false. Values that implement IDisposable are disposed
 * whenever the cache removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util
{
    public sealed class FileObjectCache<TObj> where TObj : class
    {
        public delegate TObj Loader(string key);

        private Loader loader;
        /// <summary>
        /// When true, every Get compares the file's write time; when false, only entries marked
        /// dirty are rechecked.
        /// </summary>
        private bool alwaysCheck;
        public FileObjectCache(Loader loader) : this(loader, true) { }
        private ConcurrentDictionary<string, ObjInfo> _itemsConcurrentDictCache =  new ConcurrentDictionary<string, ObjInfo>();
        public FileObjectCache(Loader loader, bool alwaysCheckExpired)
        {
            this.loader = loader;
            this.alwaysCheck = alwaysCheckExpired;
        }

        public int Count
        {
            get { return _itemsConcurrentDictCache.Count; }
        }
        
        /// <summary>
        /// Returns a new dictionary copied from the cache at the moment of the call, so later cache
        /// changes do not show in it.
        /// </summary>
        public Dictionary<string,TObj> Items
        {
            get 
            { 
                Dictionary<string, TObj> items = new Dictionary<string, TObj>();
                foreach(var v in _itemsConcurrentDictCache)
                {
                    items.Add(v.Key,v.Value.value);
                }
                return items;
            }
        }
        public void Clear()
        {
            foreach (ObjInfo v in _itemsConcurrentDictCache.Values)
            {
                IDisposable disp = v.value as IDisposable;
                if (disp != null)
                    disp.Dispose();
            }

            _itemsConcurrentDictCache.Clear();
        }

        public bool ContainsKey(string key)
        {
            return _itemsConcurrentDictCache.ContainsKey(key);
        }

        private sealed class ObjInfo
        {
            public DateTime lastWriteTime;
            public TObj value;
            public bool dirty;
        }

        /// <summary>
        /// Throws ArgumentException both when the file is missing and when the loader returns null;
        /// Get turns that into a null result, and nothing is stored for the key.
        /// </summary>
        private ObjInfo CreateFileObjInfo(string fname)
        {
            FileInfo fi = new FileInfo(fname);

            if (fi.Exists)
            {
                ObjInfo info = new ObjInfo();
                TObj obj = loader(fname);
                
                if (obj != null)
                {
                    info.lastWriteTime = fi.LastWriteTime;
                    info.value = obj;
                    info.dirty = false;
                    return info;
                }
                else
                {
                    Log.Debug("null loader for {0}", fname);
                }
            }

            Log.Debug("caching itemsCC - file does not exist {0}", fname);
            throw new ArgumentException("CreateFileObjInfo can not load file"); // must be handled upstream
        }

        public TObj Get(string fname)
        {
            ObjInfo info = null;

            do
            {
                try
                {
                    // Under contention, ConcurrentDictionary may run CreateFileObjInfo on more
                    // than one thread for the same path, but only one result is stored and
                    // returned to all of them.
                    info = _itemsConcurrentDictCache.GetOrAdd(fname, CreateFileObjInfo);
                }
                catch (ArgumentException x)
                {
                    Log.Debug("{0}", x.Message);
                    return null;
                }
                //We do not have to check => return info with current information even if dirty
                if (alwaysCheck == false && info.dirty == false)
                    return info.value;

                // see if the file still exists
                FileInfo fi = new FileInfo(fname);
                // A dirty entry whose file is unchanged is not reloaded: the flag is cleared and
                // the cached object returned, so marking an entry dirty forces a check, not a
                // reload.
                if (fi.Exists == true)
                {
                    if (IsExpired(fi, info) == false)
                    {
                        info.dirty = false;
                        return info.value;
                    }
                }

                // looks like this one is out of date so clear it from cache, unless another thread already replaced it
                if (((ICollection<KeyValuePair<string, ObjInfo>>)_itemsConcurrentDictCache).Remove(new KeyValuePair<string, ObjInfo>(fname, info)))
                {
                    // Only the thread whose removal succeeded disposes the old value. Either way
                    // the loop calls GetOrAdd again, which reloads the file or returns null if the
                    // file no longer exists.
                    IDisposable disp = info.value as IDisposable;
                    if (disp != null)
                        disp.Dispose();
                }
            }
            while (true);
        }

        public void Remove(string key)
        {
            Log.Debug("removing {0} from caching  itemsCC count {1}", key, _itemsConcurrentDictCache.Count);
            ObjInfo info = null;
            if (_itemsConcurrentDictCache.TryRemove(key, out info))
            {
                IDisposable disp = info.value as IDisposable;
                if (disp != null)
                    disp.Dispose();
            }
        }

        /// <summary>
        /// Marking a key that is not in the cache does nothing.
        /// </summary>
        public void SetDirty(string fname)
        {
            ObjInfo info = null;
            //no need to lock. Because if one tries to remove after the check, it is still dirty, so no problem at all.
            if (_itemsConcurrentDictCache.TryGetValue(fname, out info))
            {
                info.dirty = true;
            }
        }

        public void SetAllDirty()
        {
            foreach(var v in _itemsConcurrentDictCache)
                v.Value.dirty = true;
        }

        private bool IsExpired(FileInfo fi, ObjInfo info)
        {
            fi.Refresh();
            // Refresh rereads the file metadata, because FileInfo caches it; only a strictly later
            // write time counts as expired.
            return (fi.LastWriteTime > info.lastWriteTime);
        }
    }
}
