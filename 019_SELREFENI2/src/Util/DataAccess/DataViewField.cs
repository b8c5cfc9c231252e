using System.Xml;

namespace SELREFEN.I2.Util.DataAccess
{
    /// <summary>
    /// A var or field of a data view: its value is read from the record that Path names,
    /// "dataType:key[:xsl]/xpath", with {name} macros taken from the key parts and earlier vars.
    /// </summary>
    public class DataViewField : IDataViewNode
    {
        public string Name { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// The attributes of a Field element (e.g. "default"); they are copied onto the view's node.
        /// </summary>
        public XmlAttributeCollection Attributes { get; set; }
    }
}
