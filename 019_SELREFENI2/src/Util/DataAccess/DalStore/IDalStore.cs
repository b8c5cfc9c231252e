/*
 * Declares a disposable key-value store that receives its owning DataAccessLayer through Init.
 * Records go in as XML elements or files and come out as strings by key, singly or in batches. The
 * store also offers wildcard key listing and several ways to remove entries.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace SELREFEN.I2.Util.DataAccess.DalStore
{
    public interface IDalStore : IDisposable
    {
        void Init(DataAccessLayer owner);
        string Get(string key, DateTime expiration, bool allFieldsRequired, Dictionary<string, string> dicPlaylistValues);
        Dictionary<string, string> Get(IEnumerable<string> keys, DateTime expiration, bool bAllFieldsRequired, Dictionary<string, string> dicPlaylistValues);
        List<String> GetKeys(string wildCard);
        List<String> GetAllKeys();
        void Truncate();
        void Clear();
        void Clean();
        void Delete(string key);
        void DeleteKeys(IEnumerable<string> keys);
        void Store(XmlElement singleRecord);
        void StoreData(string fileName);
        void StoreData(IEnumerable<XmlElement> records);
    }
}
