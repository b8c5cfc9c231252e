/*
 * An XPath expression gets this XsltContext so that its $variables and the incident distance
 * function can resolve. The XPath engine calls ResolveVariable and ResolveFunction, and each
 * returns a small wrapper. Variable hands back a stored argument value, and IncidentDistance
 * passes the first node and two numbers on to TrafficIncidentProcessor.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace SELREFEN.I2.TrafficIncident
{
    /// <summary>
    /// What the traffic incident XPath expressions need: their $variables from an
    /// XsltArgumentList and the function GetIncidentDistance(node, lat, lon) (miles), under the
    /// namespace the context maps the "Extensions" prefix to.
    /// </summary>
    public static class TrafficIncidentXPathExtensions
    {
        public class CustomContext : XsltContext
        {
            private readonly XsltArgumentList arguments;

            public CustomContext(NameTable nameTable, XsltArgumentList arguments) : base(nameTable)
            {
                this.arguments = arguments;
            }

            /// <summary>
            /// Only the local name is checked, and the prefix and argument types are ignored.
            /// GetIncidentDistance resolves under any prefix, and every other name throws.
            /// </summary>
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
            {
                if (name == "GetIncidentDistance")
                {
                    return new IncidentDistance();
                }
                throw new XPathException(string.Format("unknown function {0}:{1}", prefix, name));
            }

            public override IXsltContextVariable ResolveVariable(string prefix, string name)
            {
                // The lookup uses the name and the namespace its prefix maps to. An unprefixed
                // $lat uses the empty namespace, so it matches AddParam("lat", "", value).
                object value = arguments.GetParam(name, LookupNamespace(prefix) ?? string.Empty);
                if (value == null)
                {
                    throw new XPathException(string.Format("unknown variable ${0}", name));
                }
                return new Variable(value);
            }

            public override int CompareDocument(string baseUri, string nextbaseUri)
            {
                return 0;
            }

            public override bool PreserveWhitespace(XPathNavigator node)
            {
                return false;
            }

            public override bool Whitespace
            {
                get { return true; }
            }
        }

        private class Variable : IXsltContextVariable
        {
            private readonly object value;

            public Variable(object value)
            {
                this.value = value;
            }

            /// <summary>
            /// The stored value is returned unchanged on every evaluation, and VariableType Any
            /// leaves its XPath type to the value itself.
            /// </summary>
            public object Evaluate(XsltContext xsltContext) { return value; }
            public bool IsLocal { get { return false; } }
            public bool IsParam { get { return false; } }
            public XPathResultType VariableType { get { return XPathResultType.Any; } }
        }

        private class IncidentDistance : IXsltContextFunction
        {
            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
            {
                // The first node of the node-set argument is the incident passed on, and the two
                // coordinates are converted to double.
                var node = (XPathNodeIterator)args[0];
                node.MoveNext();
                return TrafficIncidentProcessor.GetIncidentDistance(node.Current, Convert.ToDouble(args[1]), Convert.ToDouble(args[2]));
            }

            public XPathResultType[] ArgTypes
            {
                get { return new[] { XPathResultType.NodeSet, XPathResultType.Number, XPathResultType.Number }; }
            }
            /// <summary>
            /// A minimum and maximum of three make the function take exactly three arguments.
            /// </summary>
            public int Maxargs { get { return 3; } }
            public int Minargs { get { return 3; } }
            public XPathResultType ReturnType { get { return XPathResultType.Number; } }
        }
    }
}
