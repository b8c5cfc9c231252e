using System;
using System.IO;
using System.Xml;

namespace SELREFEN.I2.Util.Python {
	/// <summary>
	/// Helper class to serialize/deserialize a XmlDocument inside a PythonContext object.
	/// Serialization and deserialization is done using XML files.
	/// FWIW, we also could have used JSON objects.
	/// </summary>
	[Serializable]
	class PythonSerializedXmlDocument
	{
		public string AppDomainName { get; private set; }
		public string Filename { get; private set; }

		/// <summary>
		/// The file lives in the shared temp folder, and its name is built from the app domain name
		/// and the given name, so two instances with the same pair read and write the same file.
		/// </summary>
		public PythonSerializedXmlDocument(string appDomainName, string filename) {
			AppDomainName = appDomainName;
			Filename = PythonExecutor.GetRootTempFolder() + @"\" + appDomainName + "_" + filename + ".xml";
		}

		public void Serialize(XmlDocument d) {
			try {
				// An old copy is deleted first. If the write then fails, no stale file is left for
				// Deserialize to load; the error is only logged.
				if (File.Exists(Filename)) {
					File.Delete(Filename);
				}
				using (XmlWriter writer = XmlWriter.Create(Filename)) {
					d.WriteTo(writer);
				}
			}
			catch (Exception e) {
				PythonExecutor.Error(AppDomainName, "Exception serializing to " + Filename + " : " + e.ToString());
			}
		}

		/// <summary>
		/// Deserialize the given XmlDocument object by reading the file represented by "Filename".
		/// If caller passes in an xmldocument, we return it -- the contents may be the same or 
		/// in the event of an error while reading may be invalid. It's caller's responsibility to handle this
		/// gracefully.
		/// </summary>
		public XmlDocument Deserialize(XmlDocument d = null) {
			try {
				if (d == null) {
					d = new XmlDocument();
				} else {
					// A passed-in document is emptied before loading. If Load fails, the caller
					// gets it back empty rather than holding its old content.
					d.RemoveAll();
				}
				d.Load(Filename);
			}
			catch (Exception e) {
				PythonExecutor.Error(AppDomainName, "Exception deserializing from " + Filename + " : " + e.ToString());
			}
			return d;
		}
	}
}
