using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SELREFEN.Util
{
    /// <summary>
    /// Static helpers for reading settings from XML nodes and for building XML documents.
    /// </summary>
    public static class XmlUtil
    {
        /// <summary>
        /// Use this overload for required attributes: it throws when the attribute is absent. The
        /// three-argument overload is for optional ones.
        /// </summary>
        public static string GetAttr(XmlNode node, string name)
        {
            var attr = node.Attributes[name];
            if (attr == null)
                throw new Exception(string.Format(
                    "{0} node missing required attribute {1}", node.Name, name));
            return attr.Value;
        }
        public static string GetAttr(XmlNode node, string name, string dflt)
        {
            var attr = node.Attributes[name];
            // The default is used only when the attribute is absent. An attribute that is present
            // but empty returns "".
            return attr != null ? attr.Value : dflt;
        }
        public static string GetNodeValue(XmlNode node)
        {
            // Elements return InnerXml, so child markup and escaped entities are kept, e.g. "a
            // &amp; b". Other nodes, such as attributes or text, return Value. A null node yields
            // null.
            return node is XmlElement ? node.InnerXml : node == null ? null : node.Value;
        }
        public static string GetChildNodeValue(XmlNode parent, string name, string deflt = null)
        {
            if (parent == null || name == null)
                return deflt;
            // name is an XPath expression relative to parent, and only the first match is used.
            var child = parent.SelectSingleNode(name);
            if (child == null)
                return deflt;
            return GetNodeValue(child) ?? deflt;
        }
        public static int GetChildNodeValue(XmlNode parent, string name, int deflt)
        {
            int val;
            // The cast selects the string overload.
            var str = GetChildNodeValue(parent, name, (string)null);
            // Text that is non-numeric or outside the int range falls back to deflt, e.g. "12a"
            // gives deflt.
            if (str != null && int.TryParse(str, out val))
                return val;
            return deflt;
        }
        public static bool GetChildNodeValue(XmlNode parent, string name, bool deflt)
        {
            var str = GetChildNodeValue(parent, name, (string)null);
            if (str == null)
                return deflt;
            // "True" and "FALSE" are both accepted. Any other text, such as "1" or "yes", returns
            // deflt.
            str = str.ToLower();
            if (str == "true")
                return true;
            if (str == "false")
                return false;
            return deflt;
        }


        /// <summary>
        /// Create a new Element within the given document.
        /// Either the document or the parent node may be null, 
        /// as long as the parent may be used to determine the document.
        /// </summary>
        public static XmlElement CreateElement(XmlDocument doc, XmlNode parentNode, string name, object value = null)
        {
            if (doc == null)
            {
                if (parentNode == null)
                    throw new ArgumentException("The parent node must be a document, or attached to a document.");
                // OwnerDocument is null for an XmlDocument itself, so the parent is then tried as
                // the document.
                doc = (parentNode.OwnerDocument ?? parentNode as XmlDocument);
                if (doc == null)
                    throw new ArgumentException("The parent node must be a document, or attached to a document.");
            }
            // Without a parent, the element goes under the root element, or becomes the root
            // element when the document has none yet.
            if (parentNode == null)
                parentNode = (XmlNode)doc.DocumentElement ?? doc;
            var node = doc.CreateElement(name);
            if (value != null)
                node.InnerText = value.ToString();
            var resultNode = (XmlElement)parentNode.AppendChild(node);
            return resultNode;
        }
        public static XmlElement CreateElement(XmlNode parentNode, string name, object value = null)
        {
            return CreateElement(null, parentNode, name, value);
        }
        /// <summary>
        /// Create an Attribute with the given name and value, as a child of the given node.
        /// </summary>
        public static XmlAttribute CreateAttribute(XmlDocument doc, XmlNode node, string name, object value)
        {
            // A null value creates nothing and returns null, so optional values can be passed
            // without checks.
            if (value == null)
                return null;
            if (doc == null)
            {
                if (node == null)
                    throw new ArgumentException("The node must be a document, or attached to a document.");
                doc = (node.OwnerDocument ?? node as XmlDocument);
                if (doc == null)
                    throw new ArgumentException("The parent node must be a document, or attached to a document.");
            }
            if (node == null)
                node = doc.FirstChild;
            var attr = doc.CreateAttribute(name);
            attr.Value = value.ToString();
            // Append replaces any existing attribute with the same name.
            return node.Attributes.Append(attr);
        }
        public static XmlAttribute CreateAttribute(XmlNode node, string name, object value)
        {
            return CreateAttribute(null, node, name, value);
        }
        /// <summary>
        /// Select the first (single) node that matches the given path, and is also an element.
        /// </summary>
        public static XmlElement SelectSingleElement(XmlNode node, string path)
        {
            var nodes = node.SelectNodes(path);
            // Matches that are not elements, such as attributes or text nodes, are skipped.
            foreach (var inode in nodes)
            {
                var inodex = inode as XmlElement;
                if (inodex != null)
                    return inodex;
            }
            return null;
        }
        /// <summary>
        /// Return all sub-elements that match a given path.
        /// </summary>
        public static IEnumerable<XmlElement> SelectElements(XmlNode node, string path)
        {
            // This runs lazily: the XPath is evaluated only when the result is first enumerated.
            var nodes = node.SelectNodes(path);
            foreach (var inode in nodes)
            {
                var inodex = inode as XmlElement;
                if (inodex != null)
                    yield return inodex;
            }
        }
    }
}
