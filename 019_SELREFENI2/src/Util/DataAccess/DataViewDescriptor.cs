using System;
using System.Collections.Generic;
using SELREFEN.Util;
using System.Xml;
using System.IO;
using System.ComponentModel;

namespace SELREFEN.I2.Util.DataAccess
{
	/// <summary>
	/// Container for extraction descriptors, which describe VAR datalets, FIELD datalets, and conditional VAR/FIELDs.
	/// </summary>
	public class DataViewDescriptor : DataDescriptor
	{	
		/// <summary>
		/// Path of the loaded descriptor file; its schema is defined in DataViewDescriptor.xsd
		/// </summary>
		private string file;

		private List<IDataViewNode> dataViewFields = new List<IDataViewNode>();
		private List<IDataViewNode> dataViewVars = new List<IDataViewNode>();

		public DataViewDescriptor()
		{
		}
		
		/// <summary>
		/// Create the DataViewDescriptor for a given data type.
		/// .</summary>
		/// <param name="dataType"> Base name of data type
		/// .	
		/// </param>
		/// <returns> Loaded descriptor object
		/// .	
		/// </returns>
		public static DataViewDescriptor Make(string dataType)
		{
			// Descriptors resolve to <root>\<dataType>.xml. A missing file yields null from the
			// cache loader.
			string descriptor = string.Format(@"{0}\{1}.xml", Toolbox.GetFilePath(Config.DataViewDescriptorsRoot), dataType);
			DataViewDescriptor dvd = cache.Get(descriptor);
			if (dvd != null) 
			{
				// The cached instance is shared, so these fields are overwritten on every Make
				// call for the same path.
				dvd.dataType = dataType;
				dvd.file = descriptor;
			}
			return dvd;
		}

		
		/// <summary>
		/// Dertermine if this object is more recent than requested time.
		/// .</summary>
		/// <param name="t"> Time to check modification date against
		/// .	
		/// </param>
		/// <returns> True if modified since requested time
		/// .	
		/// </returns>
		public override bool HasChangedSince (System.DateTime t)
		{
			// Returns true when the file's last write time is after t, which is the
			// "modified since t" that the base class describes.
			return (File.GetLastWriteTime(this.file) > t);
		}


		/// <summary>
		/// Variable (data)let descriptors.
		/// .</summary>
		/// <returns> The DataViewVars.
		/// .	
		/// </returns>
		public List<IDataViewNode> DataViewVars
		{
			get { return dataViewVars; }
			set { dataViewVars = value; }
		}
		
		/// <summary>
		/// Field (data)let descriptiors.
		/// .</summary>
		/// <returns> The DataViewFields.
		/// .	
		/// </returns>
		public List<IDataViewNode> DataViewFields
		{
			get { return dataViewFields; }
			set { dataViewFields = value; }
		}
		
		
		/// <summary>
		/// Cache loader. Returns null if the file is absent, and wraps any parse or schema error in
		/// DataAccessException. Unknown element names are skipped silently.
		/// </summary>
		private static DataViewDescriptor Loader(string descriptorFile)
		{
			DataViewDescriptor dvc = null;
			
			if (File.Exists(descriptorFile))
			{
				dvc = new DataViewDescriptor();
				try
				{
                    XmlDocument descriptorDoc =
                        SE.Util.SETools.LoadXmlDocument(descriptorFile,
                            new string[] {
						    System.IO.Path.Combine(Config.XmlSchemaRoot, "DataViewDescriptor.xsd") });

					foreach (XmlNode child in descriptorDoc.DocumentElement.ChildNodes)
					{
						switch (child.Name)
						{
							case "Var":
							{
								// Build a DataViewField but add it to the DataViewVars collection
								DataViewField field = new DataViewField();
								// A missing Name or Path child causes a NullReferenceException,
								// which the catch below reports as an invalid descriptor.
								field.Name = child.SelectSingleNode("Name").InnerText;
								field.Path = child.SelectSingleNode("Path").InnerText;
						
								dvc.DataViewVars.Add(field);
							}
							break;

							case "Field":
							{
								DataViewField field = new DataViewField();
								// Only Field keeps its XML attributes; Var does not.
								field.Attributes = child.Attributes;
								field.Name = child.SelectSingleNode("Name").InnerText;
								field.Path = child.SelectSingleNode("Path").InnerText;
						
								dvc.DataViewFields.Add(field);
							}							
							break;
							
							case "ConstField":
							{
								ConstField field = new ConstField();
								field.Name = child.SelectSingleNode("Name").InnerText;
								// InnerXml keeps any markup inside Value, where the other readers
								// use InnerText.
								field.Value = child.SelectSingleNode("Value").InnerXml;
						
								dvc.DataViewFields.Add(field);
							}							
							break;
							
							case "CondVar":
							{
								ConditionalVar condition = new ConditionalVar();
								condition.Name = child.SelectSingleNode("Name").InnerText;
								
								XmlNodeList cases = child.SelectNodes("Case");
								foreach (XmlNode c in cases)
								{
									DataViewCase theCase = new DataViewCase();
									theCase.Path = c.SelectSingleNode("Path").InnerText;
									theCase.Result = c.SelectSingleNode("Result").InnerText;
									condition.Cases.Add(theCase);
								}
								
								XmlNode def = child.SelectSingleNode("Default");
								// A CondVar without a Default element throws here and fails the
								// whole descriptor.
								condition.Default = def.SelectSingleNode("Result").InnerText;
								
								dvc.DataViewVars.Add(condition);
							}
							break;

							case "PyVar":
							{
								var py = CreatePyNode(child);
								dvc.DataViewVars.Add(py);
							}
							break;
							
							case "PyField":
							{
								var py = CreatePyNode(child);
								dvc.DataViewFields.Add(py);
							}
							break;
						}
					}
				}
				catch (Exception e)
				{
					throw new DataAccessException(string.Format("Invalid DataViewDescriptor file \'{0}\'", descriptorFile), e);
				}
			}		
			
			
			return dvc;
		}

		/// <summary>
		/// Script takes precedence over Code. ScriptParams are read only in the Script form, and
		/// Code is required when Script is absent.
		/// </summary>
		private static PyNode CreatePyNode(XmlNode node)
		{
			var py = new PyNode();
			py.Name = node.SelectSingleNode("Name").InnerText;
			var scriptNode = node.SelectSingleNode("Script");
			if (scriptNode != null)
			{
				py.Script = scriptNode.InnerText;
				var parmNodes = node.SelectNodes("ScriptParam");
				foreach (XmlNode p in parmNodes)
				{
					var parm = new KeyValuePair<string, string>(p.SelectSingleNode("Name").InnerText,
						p.SelectSingleNode("Value").InnerText);
					py.ScriptParams.Add(parm);
				}
			}
			else
			{
				py.Code = node.SelectSingleNode("Code").InnerText;
			}

			var evaluateFunctionNameNode = node.SelectSingleNode("EvaluateFunctionName");
			if (evaluateFunctionNameNode != null)
			{
				py.EvaluateFunctionName = evaluateFunctionNameNode.InnerText;
				// Normalizes the name into a call expression, for example "run" becomes "run()".
				if (!py.EvaluateFunctionName.EndsWith("()"))
				{
					py.EvaluateFunctionName += "()";
				}
			}

			return py;
		}
		
		static FileObjectCache<DataViewDescriptor> cache = new FileObjectCache<DataViewDescriptor>(Loader);
	}
}
