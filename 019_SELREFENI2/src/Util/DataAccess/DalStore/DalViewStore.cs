/*
 * Builds read-only XML views from a descriptor. The key is split on '-' into parameters "0", "1",
 * and so on; descriptor variables are then evaluated in order and added to the same parameters,
 * and each field becomes a child element of a root named after the view's DataType. After {name}
 * substitution, variable and field paths take the form dataType:key[:xsl]/xPath; the source
 * document comes from the Dal and may be run through a cached XSLT. Python nodes run either a
 * script file or inline code through IronPython and use the text of a named function's result.
 * XSLT and script runners are cached statically; transformed documents are cached per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using IronPython.Hosting;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.SE.Util;
using SELREFEN.I2.Util.Python;

namespace SELREFEN.I2.Util.DataAccess.DalStore {

	/// <summary>
	/// Every write operation throws; views are produced only through Get and GetDataView.
	/// </summary>
	class DalViewStore : AbstractDalStore {

		private const char KeyPartSeparator = '-';
		/// <summary>
		/// Sentinel that GetVarValue returns when the source document or node is missing, so an
		/// empty node value still counts as set.
		/// </summary>
		private const string VAR_NOT_SET = "N-O-T-S-E-T";

		/// <summary>
		/// Loader for xslCache; a load or compile failure is wrapped in a DataAccessException
		/// naming the resolved path.
		/// </summary>
		private static XslCompiledTransform XslLoader(string filePath) {
			XslCompiledTransform xslt = new XslCompiledTransform();
			filePath = Toolbox.GetFilePath(filePath);
			try {
				xslt.Load(Toolbox.GetFilePath(filePath), settings, resolver);
				return xslt;
			} catch (Exception ex) {
				throw new DataAccessException(String.Format("Error loading Xsl file '{0}'", filePath), ex);
			}
		}

		/// <summary>
		/// Shared by all instances and keyed by file path, so each XSL file and script is loaded
		/// once until Clear.
		/// </summary>
		private static FileObjectCache<XslCompiledTransform> xslCache = new FileObjectCache<XslCompiledTransform>(XslLoader);
		private static FileObjectCache<PythonRunner> pyScriptRunners = new FileObjectCache<PythonRunner>(PyScriptRunnerLoader);


		/// <summary>
		/// Single runner for inline PyNode code, created on first use by InitPythonCodeRunner.
		/// </summary>
		private static PythonRunner pyCodeRunner;
		protected DataViewDescriptor descriptor;
		/// <summary>
		/// Matches {name} with no '}' inside; group 1 is the name looked up in the parameters.
		/// </summary>
		private Regex macroSubstitutionRegex = new Regex(@"\{([^\}]*)\}", RegexOptions.Compiled);

		/// <summary>
		/// Defines the empty Data class that LoadData instantiates as "param".
		/// </summary>
		private readonly static string PyInitCode = "class Data:\n\tpass";


		/// <summary>
		/// Per instance and keyed "type-key-xsl". Clear does not empty it, so an instance keeps its
		/// transformed documents for its whole lifetime.
		/// </summary>
		private Dictionary<string, XmlDocument> transformCache = new Dictionary<string, XmlDocument>();
		/// <summary>
		/// Disables the XSLT document() function and enables embedded script blocks.
		/// </summary>
		private static XsltSettings settings = new XsltSettings(false, true);
		private static XmlUrlResolver resolver = new XmlUrlResolver();

		public DalViewStore(DataViewDescriptor desc) {
			descriptor = desc;
		}


		/// <summary>
		/// A null view, meaning a required field was missing, gives null rather than an exception.
		/// </summary>
		public override string Get(string key, DateTime expiration, bool allFieldsRequired, Dictionary<string, string> dicPlaylistValues) {
			IDal dal = Dal; // for initialization purposes
			try {
				XmlDocument xResult = GetDataView(key, descriptor, allFieldsRequired);

				if (xResult == null) {
					return null;
				}

				return xResult.DocumentElement.OuterXml;
			} catch (Exception ex) {
				throw new DataAccessException(
					String.Format("Error retreiving DataView '{0}' with key '{1}'.", descriptor.DataType, key),
					ex
				);
			}
		}

		public override void Store(XmlElement doc) {
			ThrowReadOnly();
		}

		public override void StoreData(string fileName) {
			ThrowReadOnly();
		}

		/// <summary>
		/// Empties the static caches, so every instance reloads XSL files and script runners on
		/// next use.
		/// </summary>
		public override void Clear() {
			xslCache.Clear();
			pyScriptRunners.Clear();
		}

		public override void Truncate() {

		}

		public override void Delete(string key) {
			ThrowReadOnly();
		}

		private void ThrowReadOnly() {
			throw new InvalidOperationException("views are read-only");
		}

		#region DataView

		/// <summary>
		/// Same parameter step as in GetDataView. The key "KX-12" gives "0"="KX" and "1"="12"; a
		/// variable whose name repeats an existing key makes Dictionary.Add throw
		/// ArgumentException.
		/// </summary>
		private Dictionary<string, string> BuildParams(string key, DataViewDescriptor desc, bool useCache = true) {
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			
			int indx = 0;
			foreach (string subKey in key.Split(KeyPartSeparator)) {
				parameters.Add(indx.ToString(), subKey);
				indx++;
			}

			foreach (IDataViewNode viewVar in desc.DataViewVars) {
				if (viewVar is ConditionalVar) {
					ConditionalVar condVar = viewVar as ConditionalVar;
					parameters.Add(
						condVar.Name,
						EvaluateCondition(desc, parameters, condVar, useCache)
					);
				} else if (viewVar is DataViewField) {
					DataViewField var = viewVar as DataViewField;
					parameters.Add(
						var.Name,
						GetVarValue(desc, parameters, var, useCache)
					);
				} else if (viewVar is PyNode) {
					PyNode var = viewVar as PyNode;
					parameters.Add(
						var.Name,
						GetPyNodeValue(var, parameters)
					);
				} else {
					throw new InvalidCastException("Invalid type Exception");
				}
			}

			return parameters;
		}

		private void AddElem(XmlElement parent, string tag, string text) {
			XmlElement elem = parent.OwnerDocument.CreateElement(tag);
			// The text is set as InnerXml, so it must be well-formed markup or plain text.
			elem.InnerXml = text;
			parent.AppendChild(elem);
		}

		// creates the data view document for a data view generically
		public XmlDocument GetDataView(string key, DataViewDescriptor desc, bool areAllFieldsRequired, bool useCache = true) {
			XmlDocument xDoc = new XmlDocument();
			XmlNode xFile = xDoc.CreateElement(desc.DataType);
			xDoc.AppendChild(xFile);

			Dictionary<string, string> parameters = new Dictionary<string, string>();
			int paramIndx = 0;

			Log.Debug("GetDataView key={0}", key);

			// Positional parameters are added first so that variables and field paths can refer to
			// {0}, {1} and so on.
			foreach (string subKey in key.Split(KeyPartSeparator)) {
				parameters.Add(paramIndx.ToString(), subKey);
				paramIndx++;
			}

			// Variables run in descriptor order, and each sees only the parameters added before
			// it; a repeated name throws from Dictionary.Add.
			foreach (IDataViewNode viewVar in desc.DataViewVars) {
				if (viewVar is ConditionalVar) {
					ConditionalVar condVar = viewVar as ConditionalVar;
					parameters.Add(
						condVar.Name,
						EvaluateCondition(desc, parameters, condVar, useCache)
					);
				} else if (viewVar is DataViewField) {
					DataViewField var = viewVar as DataViewField;
					parameters.Add(
						var.Name,
						GetVarValue(desc, parameters, var, useCache)
					);
				} else if (viewVar is PyNode) {
					PyNode var = viewVar as PyNode;
					parameters.Add(
						var.Name,
						GetPyNodeValue(var, parameters)
					);
				} else {
					throw new InvalidCastException("Invalid type Exception");
				}
			}

			// ConstField values are macro-substituted and PyNode values computed, and both are set
			// as InnerXml. Any other node is cast to DataViewField, so an unexpected type throws
			// InvalidCastException.
			foreach (IDataViewNode node in desc.DataViewFields) {
				if (node is ConstField) {
					XmlElement elem = xDoc.CreateElement(((ConstField)node).Name);
					string val = DoMacroSubstitution(((ConstField)node).Value, parameters);
					elem.InnerXml = val;
					xFile.AppendChild(elem);
				} else if (node is PyNode) {
					XmlElement elem = xDoc.CreateElement(((PyNode)node).Name);
					string val = GetPyNodeValue(node as PyNode, parameters);
					elem.InnerXml = val;
					xFile.AppendChild(elem);
				} else {
					XmlNode xField = null;
					string dataType;
					string fieldKey;
					string xsl;
					string xPath;
					if (ParsePath(((DataViewField)node).Path, parameters, out dataType, out fieldKey, out xsl, out xPath)) {
						xField = CreateDataViewNode(xDoc, ((DataViewField)node).Name, ((DataViewField)node).Attributes, dataType, fieldKey, xsl, xPath, areAllFieldsRequired, useCache);
					} else {
						throw new DataAccessException(
							"DataViewDescriptor '{0}' is invalid. Field node '{1}' has invalid Path '{2}'.",
							desc.DataType,
							((DataViewField)node).Name,
							((DataViewField)node).Path
						);
					}

					// A missing required field ends the whole view with null, and the elements
					// already appended are dropped with the document.
					if (xField != null) {
						xFile.AppendChild(xField);
					} else if (areAllFieldsRequired) {
						return null;
					}
				}
			}

			return xDoc;
		}

		/// <summary>
		/// Example: "Obs:{0}:obs.xsl/obs/temp" with "0"="KX" yields dataType "Obs", key "KX", xsl
		/// "obs.xsl" and xPath "obs/temp". Only the text before the first '/' is split on ':'; two
		/// or three parts are accepted, and any other count returns false.
		/// </summary>
		private bool ParsePath(string path, Dictionary<string, string> parameters, out string dataType, out string key, out string xsl, out string xPath) {
			path = DoMacroSubstitution(path, parameters);
			// For a path with no '/', IndexOf gives -1 and the Substring below throws
			// ArgumentOutOfRangeException instead of returning false.
			int xPathStart = path.IndexOf('/');
			xPath = path.Substring(xPathStart + 1);
			string prePath = path.Substring(0, xPathStart);
			string[] parts = prePath.Split(':');
			dataType = key = xsl = string.Empty;
			if (parts.Length < 2 || parts.Length > 3) {
				return false;
			}

			dataType = parts[0];
			key = parts[1];
			if (parts.Length == 3) {
				xsl = parts[2];
			}

			return true;
		}

		/// <summary>
		/// Cases are tried in order, and the first whose path finds a node, even an empty one,
		/// gives its Result; otherwise Default is returned. An invalid case path throws.
		/// </summary>
		private string EvaluateCondition(DataViewDescriptor desc, Dictionary<string, string> parameters, ConditionalVar condVar, bool useCache = true) {
			string condName = condVar.Name;
			foreach (DataViewCase dvCase in condVar.Cases) {
				string val = GetVarValue(desc, parameters, dvCase, useCache);
				if (val != VAR_NOT_SET) {
					return dvCase.Result;
				}
			}

			// return default
			return condVar.Default;
		}

		/// <summary>
		/// Without an xsl the Dal is asked on every call. With one, the result is stored in
		/// transformCache, including a null when the source is missing, and a cached entry is
		/// returned whatever useCache says.
		/// </summary>
		private XmlDocument GetTransformed(string type, string key, string xsl, bool useCache = true) {
			XmlDocument doc;
			if (string.IsNullOrEmpty(xsl)) {
				doc = Dal.Get(
					type,            // dataType
					key,             // key
					false,           // lock
					useCache // cache only
				);
				return doc;
			} else {
				string transformKey = string.Format(
					"{0}-{1}-{2}",
					type,                                        // dataType
					key,                                         // key
					xsl                                          // xslName
				);
				if (transformCache.TryGetValue(transformKey, out doc)) {
					return doc;
				} else {
					doc = Dal.Get(
						type,            // dataType
						key,             // key
						false,           // lock
						useCache // cache only
					);
					if (doc != null) {
						XsltArgumentList xslArgs = new XsltArgumentList();
						// Makes DataFormat methods callable from the stylesheet under the
						// urn:DataFormat namespace.
						xslArgs.AddExtensionObject("urn:DataFormat", new DataFormat());
						string xslFile = Path.Combine(Config.DataViewDescriptorsXslRoot, xsl);
						XslCompiledTransform xslTransform = xslCache.Get(xslFile);
						doc = SETools.TranslateXmlDocument(doc, xslTransform, xslArgs);
					}
					transformCache[transformKey] = doc;
					return doc;
				}
			}
		}

		private string GetVarValue(DataViewDescriptor desc, Dictionary<string, string> parameters, DataViewField var, bool useCache = true) {
			string val = VAR_NOT_SET;

			string dataType;
			string key;
			string xsl;
			string xPath;
			if (ParsePath(var.Path, parameters, out dataType, out key, out xsl, out xPath)) {
				XmlDocument doc = GetTransformed(dataType, key, xsl, useCache);
				if (doc != null) {
					XmlNode nodeVar = null;
					try {
						// xPath is relative to the source's root element; a malformed expression
						// is rethrown naming the view and the variable.
						nodeVar = doc.DocumentElement.SelectSingleNode(xPath);
					} catch (Exception ex) {
						throw new DataAccessException(
							String.Format("DataViewDescriptor '{0}' is invalid. Var node '{1}' has invalid xPath: '{2}'", desc.DataType, var.Name, xPath),
							ex
						);
					}

					if (nodeVar != null) {
						// InnerXml keeps markup, so a variable can carry child elements into later
						// substitutions.
						val = nodeVar.InnerXml;
					}
				}
			} else {
				throw new DataAccessException(
					"DataViewDescriptor '{0}' is invalid. Var node '{1}' has invalid Path '{2}'.",
					 desc.DataType,
					 var.Name,
					 var.Path
				);
			}
			return val;
		}

		/// <summary>
		/// Example: "Obs:{0}/obs" with "0"="KX" becomes "Obs:KX/obs". Substituted text is not
		/// scanned again, and an unknown name throws DataAccessException.
		/// </summary>
		private string DoMacroSubstitution(string path, Dictionary<string, string> parameters) {
			path = macroSubstitutionRegex.Replace(path, match => {
				string varName = match.Groups[1].Value;
				string val;
				if (parameters.ContainsKey(varName)) {
					val = parameters[varName];
				} else {
					throw new DataAccessException(String.Format("Parameter substitution failed. Invalid number of parameters passed or Variable not defined. Var: '{0}'", varName));
				}
				return val;
			});
			return path;
		}

		/// <summary>
		/// Returns the filled element; an empty element with the descriptor attributes when the
		/// value is null and the field is optional; or null when the value is null and the field is
		/// required.
		/// </summary>
		private XmlNode CreateDataViewNode(
			XmlDocument xDoc,
			string nodeName,
			XmlAttributeCollection attributes,
			string dataType,
			string key,
			string xsl,
			string xPath,
			bool isFieldRequired,
			bool useCache = true
		) {
			XmlDocument docSource = GetTransformed(dataType, key, xsl, useCache);
			string val = null;
			if (docSource != null) {
				try {
					val = XmlUtil.GetNodeValue(docSource.DocumentElement.SelectSingleNode(xPath));
				} catch (Exception ex) {
					throw new DataAccessException(
						String.Format(
							"There was an error getting value for DataView: '{0}' field '{1}'",
							xDoc.DocumentElement.Name,
							nodeName
						),
						ex
					);
				}
			}

			// An empty value takes the "default" attribute when there is one. Without a default,
			// "" stays non-null, so an empty element is created even for a required field.
			if (string.IsNullOrEmpty(val)) {
				XmlNode attrDefault = attributes.GetNamedItem("default");
				if (attrDefault != null) {
					val = attrDefault.Value;
				}
			}

			if (val != null) {
				XmlNode xFieldElem = CreateEmptyDataViewNodeWithAttributes(xDoc, nodeName, attributes);
				xFieldElem.InnerXml = val;
				return xFieldElem;
			} else if (!isFieldRequired) {
				return CreateEmptyDataViewNodeWithAttributes(xDoc, nodeName, attributes);
			} else {
				// Caller should decide what to do with this 
				// if required, then entire view should get skipped (ex. TRC)
				// else, just leave this node out of the view
				return null;
			}
		}

		/// <summary>
		/// Copies every descriptor attribute, including "default", onto the new element.
		/// </summary>
		private static XmlNode CreateEmptyDataViewNodeWithAttributes(
			XmlDocument xDoc,
			string nodeName,
			XmlAttributeCollection attributes
		) {
			XmlNode xFieldElem = xDoc.CreateElement(nodeName);
			foreach (XmlAttribute attr in attributes) {
				XmlAttribute xAttribute = xDoc.CreateAttribute(attr.Name);
				xAttribute.Value = attr.Value;
				xFieldElem.Attributes.Append(xAttribute);
			}
			return xFieldElem;
		}

		#endregion

		#region PythonScript

		/// <summary>
		/// A PyNode either runs a script file with its parameters set as attributes of a "param"
		/// object, or runs inline Code with values macro-substituted into the source; the result is
		/// the text of what EvaluateFunctionName returns.
		/// </summary>
		private string GetPyNodeValue(PyNode field, Dictionary<string, string> viewParameters) {
			PythonRunner pyRunner;
			Microsoft.Scripting.Hosting.ScriptScope module;
			if (!string.IsNullOrEmpty(field.Script)) {
				// Runners are cached per script path under the descriptors' Py folder.
				pyRunner = pyScriptRunners.Get(Path.Combine(Path.Combine(Config.DataViewDescriptorsRoot, "Py"), field.Script));
				module = LoadData(pyRunner, field.ScriptParams, viewParameters);
				module.SetVariable("dal", Dal);
				// The parameter scope is passed to RunScript, and the scope it returns is the one
				// searched for the function.
				module = pyRunner.RunScript(new PythonContext(), module);
			} else {
				InitPythonCodeRunner();
				pyRunner = pyCodeRunner;
				// A fresh scope built from a copy of the default globals on each call, so inline
				// code runs do not see each other's variables.
				module = pyRunner.CreateModule("", new Dictionary<string, object>(pyRunner.DefaultGlobals), false);
				// Values are escaped first because substitution places them inside Python string
				// literals in the code.
				string code = DoMacroSubstitution(field.Code, EscapePyParameters(viewParameters));
				module.SetVariable("dal", Dal);
				pyRunner.Execute(code, module);
			}

			if (module != null) {
				string funcName = field.EvaluateFunctionName;
				object val = pyRunner.EvaluateAs<object>(funcName, module);
				// A function result of None makes val null here, and the text empty.
				return Convert.ToString(val);
			} else {
				throw new DataAccessException("There was an error executing python script {0}", field.Script);
			}
		}

		private static Dictionary<string, string> EscapePyParameters(Dictionary<string, string> parameters) {
			Dictionary<string, string> escaped = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> kvp in parameters) {
				// Backslashes are doubled first so the backslashes added for quotes and line
				// breaks are not doubled again. Example: a"b becomes a\"b.
				escaped.Add(kvp.Key, kvp.Value == null ? null : kvp.Value.Replace(@"\", @"\\").Replace("\"", "\\\"").Replace("'", "\\'").Replace("\r", @"\r").Replace("\n", @"\n"));
			}
			return escaped;
		}

		/// <summary>
		/// Builds and runs code such as param = Data() followed by param.city = """KX""". Empty
		/// values become None, and each key is used unchanged as the attribute name.
		/// </summary>
		private Microsoft.Scripting.Hosting.ScriptScope LoadData(PythonRunner pyRunner, IEnumerable<KeyValuePair<string, string>> scriptParams, Dictionary<string, string> viewParameters) {
			StringBuilder str = new StringBuilder();
			str.AppendFormat("param = Data()\n");
			foreach (KeyValuePair<string, string> kvp in scriptParams) {
				string val = DoMacroSubstitution(kvp.Value, viewParameters);
				// Backslashes and double quotes are escaped so the value cannot close the
				// triple-quoted literal early.
				val = string.IsNullOrEmpty(val) ? "None" : string.Format(@"""""""{0}""""""", val.Replace(@"\", @"\\").Replace(@"""", @"\"""));
				str.AppendFormat("param.{0} = {1}\n", kvp.Key, val);
			}

			string code = str.ToString();
			{
				Microsoft.Scripting.Hosting.ScriptScope paramModule = pyRunner.CreateModule("", new Dictionary<string, object>(pyRunner.DefaultGlobals), false);
				pyRunner.Execute(code, paramModule);
				return paramModule;
			}
		}

		private static PythonRunner PyScriptRunnerLoader(string fileName) {
			PythonRunner pyRunner = InitPyRunner();
			// An optional "<script>.include" file lists assembly references under include/refs/ref
			// and import statements under include/imports/import.
			if (File.Exists(fileName + ".include")) {
				XmlDocument doc = new XmlDocument();
				doc.Load(fileName + ".include");
				foreach (XmlElement refNode in doc.SelectNodes(@"include/refs/ref")) {
					pyRunner.AddReference(refNode.InnerText);
				}
				foreach (XmlElement impNode in doc.SelectNodes(@"include/imports/import")) {
					pyRunner.AddImportStatement(impNode.InnerText);
				}
			}
			pyRunner.FileName = fileName;
			return pyRunner;
		}

		#endregion

		/// <summary>
		/// Creates the shared inline-code runner only when none exists yet.
		/// </summary>
		private static void InitPythonCodeRunner() {
			if (pyCodeRunner != null) {
				return;
			}
			pyCodeRunner = InitPyRunner();
		}

		private static PythonRunner InitPyRunner() {
			PythonRunner pyRunner = new PythonRunner();
			string pyLib = Path.Combine(Config.RootPath, "PyLib");
			// add python lib
			if (Directory.Exists(pyLib)) {
				pyRunner.AddToPath(pyLib);
			}

			// Runs PyInitCode, which defines the Data class, on every new runner.
			pyRunner.Execute(PyInitCode);

			return pyRunner;
		}

	}


}
