/*
 * Holds a named data-view variable with a default value and a list of cases, each case carrying
 * its own result.
 */
using System.Collections.Generic;

namespace SELREFEN.I2.Util.DataAccess
{
    public class ConditionalVar : IDataViewNode
    {
        public string Name;
        public string Default;
        public List<DataViewCase> Cases = new List<DataViewCase>();
    }

    public class DataViewCase : DataViewField
    {
        public string Result; // result at datum level of request
    }

}
