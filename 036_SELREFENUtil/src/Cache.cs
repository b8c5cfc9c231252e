/*
 * Memoizes the values produced by a loader delegate, keyed in an unsynchronized dictionary; a null
 * load result is returned but never stored, so the next Get for that key calls the loader again.
 */
using System.Collections.Generic;

namespace SELREFEN.Util
{
	public sealed class Cache<TKey, TObj> where TObj : class
	{
		public delegate TObj Loader(TKey key);
		public Cache(Loader loader){
			this.loader = loader;
		}
		Loader loader;
		
		Dictionary<TKey, TObj> items = new Dictionary<TKey, TObj>();
		public TObj Get(TKey key){
			TObj obj;
			var hasItem = items.TryGetValue(key, out obj);
			if(hasItem){
				return obj;
			}
			
			obj = loader(key);
			if(obj != null){
				items[key] = obj;
			}
			return obj;
		}
		public void Remove(TKey key){
			this.items.Remove(key);
		}
		public Dictionary<TKey, TObj> Items{
			get{ return items; }
		}
	}
}
