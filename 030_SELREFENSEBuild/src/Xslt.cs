/*
 * MSBuild task that applies an XSLT stylesheet to one XML file and writes the result to another.
 * Execute compiles the stylesheet, opens the source reader and target writer, and turns the
 * query-string style XsltVariables into stylesheet parameters before calling Transform. The helper
 * methods build the readers and writer directly from file paths. Any exception is logged and makes
 * Execute return false.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Web;
using System.Collections.Specialized;
using System.Xml.Xsl;
using System.Xml;

namespace SELREFEN.SE.Build
{
	public class Xslt : Task
	{
		private string xsltFile;
		[Required]
		public string XsltFile
		{
			get { return xsltFile; }
			set { xsltFile = value; }
		}

		private string sourceXmlFile;
		[Required]
		public string SourceXmlFile
		{
			get { return sourceXmlFile; }
			set { sourceXmlFile = value; }
		}

		private string targetXmlFile;
		[Required]
		public string TargetXmlFile
		{
			get { return targetXmlFile; }
			set { targetXmlFile = value; }
		}

		private string xsltVariables = string.Empty;
		public string XsltVariables
		{
			get { return xsltVariables; }
			set { xsltVariables = value; }
		}
		
		protected NameValueCollection XsltVariablesCollection
		{
			// The string is parsed afresh on each get. For example, "mode=debug&lang=en" yields
			// the keys mode and lang with URL-decoded values, and the default empty string gives
			// an empty collection.
			get { return HttpUtility.ParseQueryString(xsltVariables); }
		}
		
		public override bool Execute() 
		{
			Log.LogMessage("Transforming from {0} to {1} using {2}({3})", SourceXmlFile, TargetXmlFile, XsltFile, XsltVariables);
			bool success = true;
			try 
			{
				XslCompiledTransform compiledXslt = GetXslTransform(XsltFile);
				using (XmlReader sourceXml = GetXmlReader(SourceXmlFile))
				using (XmlWriter targetXml = GetXmlWriter(TargetXmlFile))
				{
					XsltArgumentList parameters = new XsltArgumentList();
					NameValueCollection varsAndValues = XsltVariablesCollection;
					foreach(string var in varsAndValues) 
					{
						// Each pair becomes a parameter with an empty namespace URI, which matches
						// an xsl:param declared without a prefix.
						parameters.AddParam(var, "", varsAndValues[var]);
					}
					compiledXslt.Transform(sourceXml, parameters, targetXml);
				}
			} 
			catch (Exception exc) 
			{
				Log.LogErrorFromException(exc);
				success = false;
			}
			return success;
		}

		private XslCompiledTransform GetXslTransform(string file) 
		{
			XslCompiledTransform xslt = new XslCompiledTransform();
			xslt.Load(GetXmlReader(file));
			return xslt;
		}
		private XmlReader GetXmlReader(string file) 
		{
			XmlTextReader reader = new XmlTextReader(GetTextReader(file));
			// With no resolver, the reader does not fetch external DTDs or entities that the
			// document references.
			reader.XmlResolver = null;
			return reader;
		}
		private XmlWriter GetXmlWriter(string file) 
		{
			// StreamWriter creates the target file or overwrites an existing one. Disposing the
			// writer in Execute flushes the output and closes the file.
			TextWriter writer = new StreamWriter(file);
			return new XmlTextWriter(writer);
		}
		private TextReader GetTextReader(string file) 
		{
			return new StreamReader(file);
		}
	}
}
