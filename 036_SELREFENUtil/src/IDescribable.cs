/*
 * Contract for objects that carry an editable name and description, plus read-only details text.
 */
using System;

using System.Xml.Schema;
using System.Xml.Serialization;

namespace SELREFEN.Util
{
    public interface IDescribable
    {
        System.String Name
        {
            get;
            set;
        }
        System.String Description
        {
            get;
            set;
        }
        System.String Details
        {
            get;
        }
    }

}
