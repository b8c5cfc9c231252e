using System.Collections.Generic;
using System.Xml;

namespace SELREFEN.I2.Util.DataAccess
{
    /// <summary>
    /// What the data views and their scripts (as "dal") read through.
    /// </summary>
    public interface IDal
    {
        XmlDocument Get(string dataType, string key);

        XmlDocument Get(string dataType, string key, bool allFieldsRequired, bool useCache);

        List<string> GetDataKeysList(string dataType);
    }
}
