/*
 * XML text writer that leaves namespace declarations, the document type and the XML declaration
 * out of its output. Starting an xmlns or xmlns:prefix attribute sets a skip flag. That flag
 * suppresses the attribute's text and its end call, then resets. The overrides therefore rely on
 * attribute calls arriving in start, string and end order.
 */
using System.Text;
using System.Xml;
using System.IO;

namespace SELREFEN.Util
{

	public class NoNamespaceXmlWriter : XmlTextWriter
	{
		private bool skip;

		public NoNamespaceXmlWriter(TextWriter w)
			: base(w)
		{
		}

		public NoNamespaceXmlWriter(Stream w, Encoding encoding)
			: base(w, encoding)
		{
		}

		public NoNamespaceXmlWriter(string filename, Encoding encoding)
			: base(filename, encoding)
		{
		}

		public override void WriteDocType(string name, string pubid, string sysid, string subset)
		{
		}

		public override void WriteStartDocument()
		{
		}

		public override void WriteStartAttribute(string prefix, string localName, string ns)
		{
			if (prefix == "xmlns" || (string.IsNullOrEmpty(prefix) && localName == "xmlns"))
			{
				this.skip = true;
				return;
			}
			base.WriteStartAttribute(prefix, localName, ns);
		}

		public override void WriteString(string text)
		{
			if (skip)
				return;
			base.WriteString(text);
		}

		public override void WriteEndAttribute()
		{
			if (skip)
			{
				skip = false;
				return;
			}
			base.WriteEndAttribute();
		}
	}
	
}
