/*
 * Builds a graph of which data fields scene objects read and write, and saves it as indented UTF-8
 * XML. The constructor walks the scene tree from its root with DataObjectSearch. Each container
 * that has a DataObject plugin becomes a graph node whose output fields come from its field list.
 * Its key and container are then stored in shared fields and its subtree is walked with
 * DataPluginSearch, which adds one node per recognised data plugin, with the fields that plugin
 * reads and writes under that key. Save serializes whatever nodes that walk collected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using ISceneExport;

namespace SharpSceneExport.DataGraph
{
    /// <summary>
    /// Root object handed to XmlSerializer; the public property name becomes the element name for
    /// the node array in the written XML.
    /// </summary>
    public class DataGraphOutput
    {
        private DataGraphNode[] nodes;

        /// <summary>
        /// XmlSerializer reads and writes through this public property, not the private field
        /// behind it.
        /// </summary>
        public DataGraphNode[] DataGraphNode { get { return nodes; } set { nodes = value; } }
    }

    class DataGraphExporter
    {
        /// <summary>
        /// Supplies the scene, the tree walk and the reference key and description lookups used
        /// throughout.
        /// </summary>
        SharpSceneExport export;

        /// <summary>
        /// Key of the DataObject whose subtree is being walked; DataObjectSearch sets it before
        /// each subtree walk and DataPluginSearch stamps it on the fields it creates.
        /// </summary>
        string key;
        /// <summary>
        /// Container of that DataObject; plugin nodes name themselves by their path relative to it.
        /// </summary>
        IContainer keyNode;

        /// <summary>
        /// Every node found during the walk, in the order it was found; Save writes this list.
        /// </summary>
        List<DataGraphNode> graphNodes = new List<DataGraphNode>();
        /// <summary>
        /// Field names that appear as assignment targets without the $(PARENT)/ prefix, gathered
        /// across all nodes; Save does not write this list.
        /// </summary>
        List<string> globals = new List<string>();

        public DataGraphExporter(SharpSceneExport export)
        {
            this.export = export;

            key = null;
            keyNode = null;

            // When the root is missing or invalid, nothing is walked and Save writes an empty
            // graph.
            IContainer root = export.Scene.Root;
            if (null != root && root.Valid)
                export.WalkTree(DataObjectSearch, null, root);
        }

        /// <summary>
        /// Creates or overwrites fileName and returns the object it wrote, so the caller can use
        /// the graph without reading the file back.
        /// </summary>
        public DataGraphOutput Save(string fileName)
        {
            DataGraphOutput output = new DataGraphOutput();
            output.DataGraphNode = graphNodes.ToArray();

            XmlSerializer serializer = new XmlSerializer(typeof(DataGraphOutput));
            using (XmlTextWriter write = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                write.Formatting = Formatting.Indented;
                serializer.Serialize(write, output);
            }

            return output;
        }

        /// <summary>
        /// Input is a semicolon-separated list of target=expression items. For example,
        /// "$(PARENT)/speed=$(rate)*2;total=$(speed)" adds outputs (key,"speed") and (key,"total"),
        /// records "total" in globals, and adds inputs (key,"rate") and (key,"speed").
        /// </summary>
        private void ParseDataOutputFields(DataGraphNode node, string key, string input)
        {
            string[] Actions = input.Split(';');
            foreach (string s in Actions)
            {
                string[] parts = s.Split(new char[] { '=' });//max 2 parts
                // Split breaks on every '=', so an item with no '=' or with more than one '='
                // yields a part count other than two and is ignored.
                if (parts.Length == 2)
                {
                    if (parts[0].StartsWith("$(PARENT)/"))
                    {
                        string field = parts[0].Substring(10).Trim(); //strip out $(PARENT)/ and trim whitespace
                        if (!node.ContainsOutputField(key, field))
                            node.OutputFields.Add(new DataGraphNode.DataField(key, field));
                    }
                    else if (parts[0].Length > 0)
                    {
                        string field = parts[0].Trim();//trim whitespace
                        if (!globals.Contains(field))
                            globals.Add(field);

                        if (!node.ContainsOutputField("globals", field))
                            node.OutputFields.Add(new DataGraphNode.DataField(key, field));
                    }

                    // Captures the shortest run of non-space characters between "$(" and ")";
                    // "$(rate)" gives "rate", while "$(a b)" does not match.
                    Regex r = new Regex(@"\$\(([^ ]+?)\)");

                    foreach (Match m in r.Matches(parts[1]))
                    {
                        // Input fields are kept unique by key and name, so a field that appears in
                        // several expressions is recorded once.
                        bool found = false;
                        foreach (DataGraphNode.DataField df in node.InputFields)
                        {
                            if (df.key == key && df.fieldName == m.Groups[1].Value)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                            node.InputFields.Add(new DataGraphNode.DataField(key, m.Groups[1].Value));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the container lacks the plugin, so callers can test the result.
        /// Otherwise it adds a node whose single input is the plugin's FieldName under the current
        /// key. FieldName must not be null, because Trim is called on it.
        /// </summary>
        private DataGraphNode SimpleDataPlugin(string pluginName, IContainer node)
        {
            if (node.HasPlugin(pluginName))
            {
                string fieldName = (string)node.GetPluginValue(pluginName, "FieldName");//field desc string
                DataGraphNode pluginNode = new DataGraphNode(pluginName, PathName(node, keyNode), node.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(key, fieldName.Trim()));
                graphNodes.Add(pluginNode);

                return pluginNode;
            }

            return null;
        }

        /// <summary>
        /// Adds an output keyed by the container's own path and named after the data type. For
        /// example, DataPosition yields the field name "Position" with type Position.
        /// </summary>
        private void SimpleTransformationPlugin(string pluginName, IContainer node, DataGraphNode.DataField.DataType dataType)
        {
            DataGraphNode pluginNode = SimpleDataPlugin(pluginName, node);
            if (pluginNode != null)
                pluginNode.OutputFields.Add(new DataGraphNode.DataField(node.Path, dataType.ToString(), dataType));
        }

        /// <summary>
        /// Called for each container under a DataObject. A container with several data plugins gets
        /// one node per plugin. pluginNode is overwritten at each step and is only tested right
        /// after the call that set it.
        /// </summary>
        private void DataPluginSearch(XmlElement childNode, IContainer child)
        {
            DataGraphNode pluginNode = SimpleDataPlugin("Data3DObject", child);

            if (child.HasPlugin("DataAction"))
            {
                string fieldName = (string)child.GetPluginValue("DataAction", "FieldName");

                pluginNode = new DataGraphNode("DataAction", PathName(child, keyNode), child.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(key, fieldName.Trim()));
                graphNodes.Add(pluginNode);

                string Action = (string)child.GetPluginValue("DataAction", "Action");
                ParseDataOutputFields(pluginNode, key, Action);

            }

            if (child.HasPlugin("DataActionTable"))
            {
                string fieldName = (string)child.GetPluginValue("DataActionTable", "FieldName");

                pluginNode = new DataGraphNode("DataActionTable", PathName(child, keyNode), child.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(key, fieldName.Trim()));
                graphNodes.Add(pluginNode);

                string Action = (string)child.GetPluginValue("DataActionTable", "DefaultAction");
                ParseDataOutputFields(pluginNode, key, Action);

                // DefaultAction and slots Action1 to Action20 are all parsed into the same node,
                // so the reads and writes of every slot merge into one node.
                for (int i = 1; i <= 20; i++)
                {
                    Action = (string)child.GetPluginValue("DataActionTable", "Action" + i.ToString());
                    ParseDataOutputFields(pluginNode, key, Action);
                }
            }

            pluginNode = SimpleDataPlugin("DataAlpha", child);

            if (child.HasPlugin("DataAnim"))
            {
                string fieldName = (string)child.GetPluginValue("DataAnim", "FieldName");

                pluginNode = new DataGraphNode("DataAnim", PathName(child, keyNode), child.Path);
                // DataAnim's FieldName is parsed as an assignment list, so it gives outputs and
                // inputs rather than a single plain input.
                ParseDataOutputFields(pluginNode, key, fieldName);

                graphNodes.Add(pluginNode);
            }

            pluginNode = SimpleDataPlugin("DataArrow", child);
            SimpleTransformationPlugin("DataCenter", child, DataGraphNode.DataField.DataType.Center);

            if (child.HasPlugin("DataCondition"))
            {
                string fieldName = (string)child.GetPluginValue("DataCondition", "FieldName");
                string Action = (string)child.GetPluginValue("DataCondition", "Action");

                pluginNode = new DataGraphNode("DataCondition", PathName(child, keyNode), child.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(key, fieldName.Trim()));

                ParseDataOutputFields(pluginNode, key, Action);

                // The else action is parsed only when ElseEnable is set; the targets of both
                // branches end up on the same node.
                bool ElseEnable = (bool)child.GetPluginValue("DataCondition", "ElseEnable");
                if (ElseEnable)
                {
                    string ElseAction = (string)child.GetPluginValue("DataCondition", "ElseAction");
                    ParseDataOutputFields(pluginNode, key, ElseAction);
                }

                graphNodes.Add(pluginNode);
            }

            pluginNode = SimpleDataPlugin("DataGraph", child);
            pluginNode = SimpleDataPlugin("DataGraphPoint", child);
            pluginNode = SimpleDataPlugin("DataImage", child);
            // Only the DataInRange result is tested below; the nodes returned by the earlier calls
            // are already in graphNodes and are not needed again.
            pluginNode = SimpleDataPlugin("DataInRange", child);

            if (pluginNode != null)
            {
                string result = (string)child.GetPluginValue("DataInRange", "result");
                if (!string.IsNullOrEmpty(result))
                    pluginNode.OutputFields.Add(new DataGraphNode.DataField(key, result.Trim()));
            }

            pluginNode = SimpleDataPlugin("DataKey", child);
            pluginNode = SimpleDataPlugin("DataKeyFrame", child);
            pluginNode = SimpleDataPlugin("DataKeyFrame2", child);

            if (child.HasPlugin("DataMathObject"))
            {
                string fieldName = (string)child.GetPluginValue("DataMathObject", "FieldName");
                string result = (string)child.GetPluginValue("DataMathObject", "result");

                pluginNode = new DataGraphNode("DataMathObject", PathName(child, keyNode), child.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(key, fieldName.Trim()));

                if (!string.IsNullOrEmpty(result))
                    pluginNode.OutputFields.Add(new DataGraphNode.DataField(key, result.Trim()));

                graphNodes.Add(pluginNode);
            }

            if (child.HasPlugin("DataObjectTracker"))
            {
                string objFieldName = (string)child.GetPluginValue("DataObjectTracker", "DestField");

                pluginNode = new DataGraphNode("DataObjectTracker", PathName(child, keyNode), child.Path);

                // Types 0, 1 and 2 add a position, rotation or scaling input keyed by the
                // container's path. Any other value leaves the node with no inputs.
                int destType = (int)child.GetPluginValue("DataObjectTracker", "type");
                switch (destType)
                {
                    case 0: /*POSITION*/ ; pluginNode.InputFields.Add(new DataGraphNode.DataField(child.Path, DataGraphNode.DataField.DataType.Position.ToString(), DataGraphNode.DataField.DataType.Position)); break;
                    case 1: /*ROTATION*/; pluginNode.InputFields.Add(new DataGraphNode.DataField(child.Path, DataGraphNode.DataField.DataType.Rotation.ToString(), DataGraphNode.DataField.DataType.Rotation)); break;
                    case 2: /*SCALING*/ ; pluginNode.InputFields.Add(new DataGraphNode.DataField(child.Path, DataGraphNode.DataField.DataType.Scaling.ToString(), DataGraphNode.DataField.DataType.Scaling)); break;
                }
                graphNodes.Add(pluginNode);

                string objectKey = key;

                // With useObjContainer set, the destination field is keyed by the referenced
                // container's key instead of the current DataObject key.
                bool bUseObj = (bool)child.GetPluginValue("DataObjectTracker", "useObjContainer");
                if (bUseObj)
                {
                    IContainer refObjNode = (IContainer)child.GetPluginValue("DataObjectTracker", "objContainer");
                    objectKey = export.GetRefKey(refObjNode);
                }

                if (!string.IsNullOrEmpty(objFieldName))
                    pluginNode.OutputFields.Add(new DataGraphNode.DataField(objectKey, objFieldName.Trim()));
            }

            pluginNode = SimpleDataPlugin("DataParameter", child);
            // Builds two nodes: the plugin node outputs a FunctionParameter field, and a second
            // node named after the function takes the same (path, function name) field as input,
            // which links them in the graph.
            if (pluginNode != null)
            {
                string funcName = (string)child.GetPluginValue("DataParameter", "functionName");
                pluginNode.OutputFields.Add(new DataGraphNode.DataField(child.Path, funcName, DataGraphNode.DataField.DataType.FunctionParameter));

                pluginNode = new DataGraphNode(funcName, PathName(child, keyNode), child.Path);
                pluginNode.InputFields.Add(new DataGraphNode.DataField(child.Path, funcName, DataGraphNode.DataField.DataType.FunctionParameter));
                graphNodes.Add(pluginNode);
            }

            SimpleTransformationPlugin("DataPosition", child, DataGraphNode.DataField.DataType.Position);
            SimpleTransformationPlugin("DataRotation", child, DataGraphNode.DataField.DataType.Rotation);
            SimpleTransformationPlugin("DataScale", child, DataGraphNode.DataField.DataType.Scaling);

            pluginNode = SimpleDataPlugin("DataSelector", child);
            pluginNode = SimpleDataPlugin("DataSwitch", child);
            pluginNode = SimpleDataPlugin("DataTemo", child);
            pluginNode = SimpleDataPlugin("DataText", child);
        }

        /// <summary>
        /// Callback for the top-level walk. The node key comes from GetRefKey. A scroller element
        /// with no key of its own is keyed as "scrollerKey/description". If its description,
        /// scroller or scroller key is missing, the container is skipped with no node and no plugin
        /// walk.
        /// </summary>
        private void DataObjectSearch(XmlElement parentNode, IContainer node)
        {
            if (node.HasPlugin("DataObject"))
            {
                string objKey = export.GetRefKey(node);
                if (null == objKey && node.HasPlugin("I2PlaylistScrollElementDesign") && node.HasPlugin("ControlDPObject"))
                {
                    string childDesc = (string)node.GetPluginValue("ControlDPObject", "description");
                    IContainer scroller = (IContainer)node.GetPluginValue("I2PlaylistScrollElementDesign", "TargetScrollerContainer");

                    if (null == childDesc || null == scroller || export.GetRefKey(scroller) == null)
                        return;

                    objKey = export.GetRefKey(scroller) + "/" + childDesc;
                    //do processing below
                }

                // Without a reference description, the node is labelled with the container's own
                // name.
                string objDesc = export.GetRefDesc( node );
                if (null == objDesc)
                    objDesc = node.Name;

                DataGraphNode objNode = new DataGraphNode("DataObject", PathName(node), node.Path);
                //graph node label
                objNode.Label = objDesc;

                // This local shadows the key field; the field is assigned only after the node is
                // built.
                string key = (string)node.GetPluginValue("DataObject", "Fields");// field list
                //parse each new-line separated item
                string[] fields = key.Split(new char[] { '\n' }); //new-line separated

                foreach (string s in fields)
                {
                    if (s.Length >= 10)
                    {
                        // Each field line is assumed to have nine characters of prefix and one of
                        // suffix around the name, so a 10-character line yields a 0-length name
                        // that is skipped; only lines of 11 or more characters give a
                        // non-empty name.
                        string f = s.Substring(9, s.Length - 10);
                        // Names that begin with '#' are skipped.
                        if (f.Length > 0 && f[0] != '#')
                            objNode.OutputFields.Add(new DataGraphNode.DataField(objKey, f));
                    }
                }


                graphNodes.Add(objNode);

                // Both fields must be set before the walk below, because DataPluginSearch reads
                // them for every container it visits.
                this.key = objKey;
                keyNode = node;

                export.WalkTree(DataPluginSearch, null, node, false);
            }
        }

        /// <summary>
        /// Joins container names from the root down with '/'; for example, Scene &gt; A &gt; B
        /// gives "Scene/A/B".
        /// </summary>
        private string PathName(IContainer node)
        {
            if (node.Parent != null)
                return PathName(node.Parent) + "/" + node.Name;

            return node.Name;
        }

        /// <summary>
        /// Same as the path above, but it stops below top and compares by Path rather than by
        /// reference. For example, with top A, child B and grandchild C, the result for C is "B/C".
        /// If top is never reached, the path runs up to the root.
        /// </summary>
        private string PathName(IContainer node, IContainer top)
        {
            if (node.Parent != null && node.Parent.Path != top.Path)
                return PathName(node.Parent, top) + "/" + node.Name;

            return node.Name;
        }
    }
}
