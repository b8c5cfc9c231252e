/*
 * Holds objects in memory under string keys and evicts an entry when the watcher reports a write
 * to a file whose full path equals that key. Items therefore need to be keyed by full file path to
 * be evicted. The watcher covers only LastWrite changes to files in the given directory that match
 * the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SELREFEN.Util
{
    public class ObjectCache : IDisposable
    {
        private readonly FileSystemWatcher fsw;
        private Dictionary<string, object> cache = new Dictionary<string, object>();

        public ObjectCache(string dir, string filter)
        {
            fsw = new FileSystemWatcher(dir, filter);
            fsw.EnableRaisingEvents = true;
            fsw.NotifyFilter = NotifyFilters.LastWrite;
            fsw.Changed+=new FileSystemEventHandler (fsw_Changed);
        }

        public void AddItem(string key, object value)
        {
            lock (this)
            {
            if (cache.ContainsKey(key))
            {
                this.cache[key] = value;
            }
            else
            {
                cache.Add(key, value);
            }
            }
        }

        public bool ContainsKey(string key)
        {
            lock (this)
            {
                return cache.ContainsKey(key);
            }
        }

        public object GetItem(string key)
        {
            lock (this)
            {
                // Throws KeyNotFoundException for an absent key, including one evicted between a
                // ContainsKey call and this call.
                return cache[key];
            }
        }

        private void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            // Eviction runs on the watcher's thread. AddItem and GetItem take the same lock.
            lock (this)
            {
                cache.Remove(e.FullPath);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            fsw.EnableRaisingEvents = false;
            // After Dispose the dictionary is null, so any later AddItem, ContainsKey or GetItem
            // throws NullReferenceException.
            cache = null;
        }

        #endregion
    }
}
