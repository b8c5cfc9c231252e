/*
 * A plain data-view node that carries a name and a fixed string value through settable properties,
 * with no logic of its own.
 */
using System;

namespace SELREFEN.I2.Util.DataAccess
{
    public class ConstField : IDataViewNode
    {
        private String name;
        private String value;

        public ConstField()
        { }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Value
        {
            get { return value; }
            set { this.value = value; }
        }

    }
}
