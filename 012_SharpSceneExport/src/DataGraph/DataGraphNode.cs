/*
 * Describes one node of a data graph for XML export: the plugin that owns it, a label, a path and
 * a full path, plus two lists of DataField entries for inputs and outputs. XmlSerializer skips the
 * List properties and writes each list through its array twin instead. Those arrays appear as
 * InputFields and OutputFields elements holding DataField items, and each item keeps key,
 * fieldName and dataType as attributes. On reading, the array setters rebuild the lists.
 * ContainsOutputField answers whether an output is already recorded, so callers can avoid adding
 * duplicates.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace SharpSceneExport.DataGraph
{
    public class DataGraphNode
    {
        /// <summary>
        /// Only the three-argument constructor sets these; label stays null until the Label setter
        /// is used.
        /// </summary>
        private string pluginName;
        private string label;
        private string path;
        private string fullPath;

        /// <summary>
        /// Both lists are created by every constructor, so they are never null unless an array
        /// setter replaces them.
        /// </summary>
        private List<DataField> inputFields;
        private List<DataField> outputFields;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the node before it fills
        /// properties and arrays.
        /// </summary>
        public DataGraphNode()
        {
            inputFields = new List<DataField>();
            outputFields = new List<DataField>();
        }

        public DataGraphNode(string pluginName, string path, string fullPath)
        {
            this.pluginName = pluginName;
            this.path = path;
            this.fullPath = fullPath;

            inputFields = new List<DataField>();
            outputFields = new List<DataField>();
        }

        public string PluginName { get => pluginName; set => pluginName = value; }
        public string Label { get => label; set => label = value; }
        public string Path { get => path; set => path = value; }
        public string FullPath { get => fullPath; set => fullPath = value; }

        /// <summary>
        /// Callers add and remove fields through these live lists; the XmlIgnore stops the
        /// serializer from writing each list twice.
        /// </summary>
        [XmlIgnore]
        public List<DataField> InputFields { get => inputFields; }
        [XmlIgnore]
        public List<DataField> OutputFields { get => outputFields; }

        [XmlArray("InputFields")]
        [XmlArrayItem("DataField")]
        public DataField[] InputFieldsArray { get => inputFields.ToArray(); set => inputFields = new List<DataField>(value); }

        [XmlArray("OutputFields")]
        [XmlArrayItem("DataField")]
        public DataField[] OutputFieldsArray { get => outputFields.ToArray(); set => outputFields = new List<DataField>(value); }

        /// <summary>
        /// Does a linear search comparing key and fieldName with ordinal string equality and
        /// ignores dataType. For example, ("a", "x") matches a field created as ("a", "x",
        /// Position).
        /// </summary>
        public bool ContainsOutputField(string key, string fieldName)
        {
            foreach (DataField df in outputFields)
                if (df.key == key && df.fieldName == fieldName)
                    return true;
            return false;
        }

        public class DataField
        {
            [XmlAttribute]
            public string key;
            [XmlAttribute]
            public string fieldName;
            [XmlAttribute]
            public DataType dataType;

            public DataField() { }

            /// <summary>
            /// The two-argument form defaults dataType to DataPool.
            /// </summary>
            public DataField(string key, string fieldName)
            {
                this.key = key;
                this.fieldName = fieldName;
                this.dataType = DataType.DataPool;
            }

            public DataField(string key, string fieldName, DataType dataType)
            {
                this.key = key;
                this.fieldName = fieldName;
                this.dataType = dataType;
            }
            public enum DataType
            {
                DataPool,
                Position,
                Rotation,
                Scaling,
                FunctionParameter,
                Center,
            }
        }
    }
}
