using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using SELREFEN.Util;

namespace SELREFEN.I2.Util.DataAccess.DalStore
{
	public abstract class AbstractDalStore : Disposable, IDalStore
	{
		/// <summary>
		/// Initialiaze the object by associating it with a DataAccesslayer that owns this store.
		/// .</summary>
		public virtual void Init(DataAccessLayer owner)
		{
			Dal = owner;
		}

		/// <summary>
		/// Get keys from the store that mathc given wildcard, e.g. events:* .</summary>
		public virtual List<String> GetKeys(string wildCard)
		{
			// The base class has no keys, so stores that do not override GetAllKeys always match
			// nothing.
			List<String> allKeys = GetAllKeys();
			if (allKeys.Count == 0) return allKeys;
			// Convert the wildcard into regex, e.g., "events:*" to "events:.*"
			System.Text.StringBuilder pattern = new System.Text.StringBuilder();
			foreach(char c in wildCard)
			{
				if (c == '*')
				{
					// '*' becomes ".*". Other punctuation is escaped so that it matches literally.
					pattern.Append('.');
				}
				else if (!Char.IsLetterOrDigit(c) && !Char.IsWhiteSpace(c) && c != '_')
				{
					pattern.Append('\\');
				}
				pattern.Append(c);
			}
			// The pattern is not anchored, so it matches anywhere in a key. For example "a*" also
			// matches "xa".
			Regex re = new Regex(pattern.ToString());
			return allKeys.FindAll(re.IsMatch);
		}

		/// <summary>
		/// Get all keys in the store.
		/// .</summary>
		public virtual List<String> GetAllKeys()
		{
			return new List<string>();
		}

		/// <summary>
		/// Get the record for given key from our store. If found, the record returned is what goes to TagX script in SELREFENExecutive.
		/// If no record is found, a null is returned. If a record found is older than given expiration, a null is returned.
		/// .</summary>
		public abstract string Get(string key, DateTime expiration, bool bAllFieldsRequired, Dictionary<string, string> dicPlaylistValues);

		/// <summary>
		/// Get all records with given keys that are newer than given expiration.
		/// .</summary>
		public virtual Dictionary<string, string> Get(IEnumerable<string> keys, DateTime expiration, bool bAllFieldsRequired, Dictionary<string, string> dicPlaylistValues)
		{
			var result = new Dictionary<string, string>();
			foreach (string k in keys)
			{
				// Keys with a null result (missing or expired) are left out of the result, not
				// stored as null.
				string r = Get(k, expiration, bAllFieldsRequired, dicPlaylistValues);
				if (r != null)
					result[k] = r;
			}
			return result;
		}


		/// <summary>
		/// Store a data record in our store. A data record must at least contain the key field, of which implementation will differ.
		/// .</summary>
		public abstract void Store(XmlElement record);


		/// <summary>
		/// Store data records from a given xml file. A record element must at least contain the key field, of which implementation will differ.
		/// .</summary>
		/// <remarks> The root element of the given xml file, which should contain multiple record elements, is discarded.
		/// </remarks>
		public abstract void StoreData(string fileName);

		/// <summary>
		/// Store all records in given names.
		/// .</summary>
		public virtual void StoreData(IEnumerable<XmlElement> records)
		{
			foreach (XmlElement record in records)
				Store(record);
		}

		/// <summary>
		/// Remove all records from our store.
		/// .</summary>
		public abstract void Truncate();

		/// <summary>
		/// Clear the store.
		/// .</summary>
		public abstract void Clear();

		/// <summary>
		/// Clean up the store, if the store implements cache.
		/// .</summary>
		public virtual void Clean()
		{
			// Do nothing by default.
		}

		/// <summary>
		/// Remove the record for a given key form the store.
		/// .</summary>
		public abstract void Delete(string key);

		/// <summary>
		/// Remove all records with given keys from our store.
		/// .</summary>
		public virtual void DeleteKeys(IEnumerable<string> keys)
		{
			foreach (string key in keys)
				Delete(key);
		}

		/// <summary>
		/// The object that owns this store.
		/// </summary>
		public DataAccessLayer Dal { get; private set; }
	}
}
