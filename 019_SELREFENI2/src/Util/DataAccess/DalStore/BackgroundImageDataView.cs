/*
 * Resolves a background image for a "LocalBackgroundImage" data view. It builds the view through
 * the base store, then checks the disk for the image named in the view's "text" field. Candidate
 * folders come from token templates that are loaded once from a validated XML config, or from a
 * built-in order, and all instances share them; the file prefix is read from the view on every
 * call. If no template leads to an existing file, the view is rebuilt without the cache and the
 * search repeats until the "text" value returns to the first one seen; after that a "defaultFile"
 * is tried. The chosen path is written into the view's "backgroundImagePathName" element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.DataAccess.DalStore {
	/// <summary>
	/// Only Get and the resolution step differ from the base store; key parsing, field building and
	/// caching are inherited.
	/// </summary>
	class BackgroundImageDataView : DalViewStore {

		private const char FilePathSeparator = '/';

		private const string TOKEN_GENERIC = "[generic]";
		private const string TOKEN_LOC = "[loc]";
		private const string TOKEN_ALERT = "[alert]";
		private const string TOKEN_WX = "[wx]";
		private const string TOKEN_SEASON = "[season]";

		/// <summary>
		/// Upper bound on view rebuilds when the "text" value keeps changing without ever repeating
		/// the first value seen.
		/// </summary>
		private const int MAX_ITERATIONS = 10000;

		/// <summary>
		/// Static, so the template order is loaded once per process and shared by all instances; an
		/// empty list is what triggers the load.
		/// </summary>
		private static List<string> localBackgroundImagePaths = new List<string>();
		/// <summary>
		/// Also static, and overwritten at the start of every HandleLocalBackgroundImageDataView
		/// call.
		/// </summary>
		private static string backgroundImageFilePrefix = "";

		public BackgroundImageDataView(DataViewDescriptor desc) : base(desc) {

		}

		/// <summary>
		/// Any other DataType gives null without building a view. A failure while building or
		/// resolving is wrapped in a DataAccessException that carries the type and key.
		/// </summary>
		public override string Get(string key, DateTime expiration, bool allFieldsRequired, Dictionary<string, string> dicPlaylistValues) {

			if (descriptor.DataType != "LocalBackgroundImage") {
				return null;
			}

			try {
				XmlDocument xResult = GetDataView(key, descriptor, allFieldsRequired);
				xResult = HandleLocalBackgroundImageDataView(xResult, key, descriptor, allFieldsRequired);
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


		/// <summary>
		/// Returns the passed document with backgroundImagePathName filled in, or a rebuilt
		/// document if the first led to no file, or null for null input.
		/// </summary>
		public XmlDocument HandleLocalBackgroundImageDataView(XmlDocument res, string key, DataViewDescriptor descriptor, bool allFieldsRequired) {

			XmlDocument doc = res;

			if (doc == null) {
				return null;
			}

			// An empty or absent "filePrefix" falls back to a folder chosen by the machine's
			// Domestic_SD_Universe flag.
			backgroundImageFilePrefix = GetBackgroundImageFieldValue(doc, "filePrefix");

			if (string.IsNullOrEmpty(backgroundImageFilePrefix)) {
				backgroundImageFilePrefix = @"domestic\backgrounds\Enhanced";
				Log.Debug("BackgroundImageDataView:HandleLocalBackgroundImageDataView new MachineConfigManager");
				MachineConfigManager mcm = new MachineConfigManager();
				if (mcm.HasFlag("Domestic_SD_Universe")) {
					backgroundImageFilePrefix = @"domesticSD\backgrounds\Enhanced";
				}
				Log.Warning("BackgroundImageDataView - 'filePrefix' was not specified in 'Events' file, defaulting to {0}", backgroundImageFilePrefix);
			}

			if (doc != null) {

				if (localBackgroundImagePaths.Count == 0) {
					InitLocalBackgroundImagePaths();
				}

				string locbucket = GetBackgroundImageFieldValue(doc, "locBucket");
				string alertbucket = GetBackgroundImageFieldValue(doc, "alertBucket");
				string wxBucket = GetBackgroundImageFieldValue(doc, "wxBucket");
				string season = TOKEN_GENERIC;
				string fileName = "";

				int index = 0;
				bool foundFileOnDisk = false;
				string fileFromXml = "";
				string firstFileFromXml = "";
				// Each pass reads "text", splits it and tries every template. On a miss it
				// rebuilds the view with useCache false, so the next pass may see a different
				// "text" value.
				while (!foundFileOnDisk && index < MAX_ITERATIONS) {
					//check to make sure the field exists properly
					try {
						fileFromXml = GetBackgroundImageFieldValue(doc, "text");
					} catch (Exception) {
						fileFromXml = "";
					}
					if (index == 0) {
						firstFileFromXml = fileFromXml;
					} else {
						if (firstFileFromXml == fileFromXml) {
							Log.Debug("HandleLocalBackgroundImageDataView: Looped all the way around, index = {0}", index.ToString());
							break;
						}
					}
					// For "winter/img.jpg" the season is "winter" and the file is "img.jpg"; only
					// the first two segments are used. Without a '/', the whole value is the file
					// name and season is left unchanged.
					if (fileFromXml.Contains(FilePathSeparator)) {
						try {
							season = fileFromXml.Split(FilePathSeparator)[0];
						} catch (Exception) {
							season = TOKEN_GENERIC;
						}
						try {
							fileName = fileFromXml.Split(FilePathSeparator)[1];
						} catch (Exception) {
							fileName = "";
						}
					} else {
						fileName = fileFromXml;
					}

					// With no alert bucket the first two templates are skipped; in the built-in
					// order those are the two that use [alert].
					int pathIndex = 0;
					if (string.IsNullOrEmpty(alertbucket)) {
						pathIndex = 2;
					}
					string imageFile = "";
					while (!foundFileOnDisk && pathIndex < localBackgroundImagePaths.Count) {
						// Season is replaced before [generic], so a season still equal to
						// "[generic]" becomes "generic". Example: template [loc]\[wx]\[season]
						// with loc "A", wx "B" and season "winter" gives A\B\winter, and the
						// candidate is prefix\A\B\winter\img.jpg.
						string partialpath = localBackgroundImagePaths[pathIndex].Replace(TOKEN_LOC, locbucket).Replace(TOKEN_ALERT, alertbucket).Replace(TOKEN_WX, wxBucket).Replace(TOKEN_SEASON, season).Replace(TOKEN_GENERIC, "generic");
						imageFile = Path.Combine(backgroundImageFilePrefix, partialpath, fileName);
						if (DoesLocalBackgroundImageFileExist(imageFile)) {
							// The stored path is relative; the image root is added only for the
							// existence check.
							SetBackgroundImagePathNameInRecord(doc, imageFile);
							foundFileOnDisk = true;
						} else {
							pathIndex++;
						}
					}

					if (!foundFileOnDisk) {
						// Clears the underlying store before the rebuild; transformed documents in
						// this instance's transformCache are still returned by GetTransformed.
						Dal.Clear();
						doc = GetDataView(key, descriptor, allFieldsRequired, false);
					}
					index++;
				}

				if (!foundFileOnDisk) {
					// Unlike a found file, the default is stored already joined to the image root,
					// with '/' turned into the platform separator.
					string defaultFile = GetBackgroundImageFieldValue(doc, "defaultFile");
					if (!string.IsNullOrEmpty(defaultFile)) {
						defaultFile = Path.Combine(Config.GalvavikImageRoot, defaultFile.Replace(FilePathSeparator, Path.DirectorySeparatorChar));
						SetBackgroundImagePathNameInRecord(doc, defaultFile);
						Log.Warning("BackgroundImageDataView - Could not find a valid background image --> using default background image: {0}", GetBackgroundImageFieldValue(doc, "backgroundImagePathName"));
					} else {
						Log.Error("BackgroundImageDataView - Could not find a valid background image, default background image NOT specified - NO BACKGROUND FOUND!");
					}
				}
			}

			return doc;
		}

		/// <summary>
		/// Returns the text of the first non-empty root child with that name, or "" when there is
		/// none.
		/// </summary>
		private string GetBackgroundImageFieldValue(XmlDocument doc, string fieldName) {
			string retVal = "";
			foreach (XmlNode node in doc.SelectNodes(string.Format("/LocalBackgroundImage/{0}", fieldName))) {
				if (!string.IsNullOrEmpty(node.InnerText)) {
					retVal = node.InnerText;
					break;
				}
			}
			return retVal;
		}

		private void SetBackgroundImagePathNameInRecord(XmlDocument doc, string value) {
			// Writes every matching element; if the view has none, nothing is stored.
			foreach (XmlNode node in doc.SelectNodes(@"/LocalBackgroundImage/backgroundImagePathName")) {
				node.InnerText = value;
			}
		}

		private bool DoesLocalBackgroundImageFileExist(string imageFile) {
			bool fileExists = false;

			//hard fail if nothing passed in
			if (String.IsNullOrEmpty(imageFile)) {
				return fileExists;
			}

			// A '/' coming from the view is turned into the platform separator before the path is
			// joined to the image root.
			string filePath = Path.Combine(Config.GalvavikImageRoot, imageFile.Replace(FilePathSeparator, Path.DirectorySeparatorChar));
			//check to see if file does exist
			fileExists = FileUtility.DoesFileExist(filePath);

			return fileExists;
		}

		/// <summary>
		/// Each config entry is Part1\Part2\Part3 with tokens. On any error, including a missing
		/// Part element, a fixed order from most specific to generic is used. A missing or invalid
		/// config also falls back to that fixed order.
		/// </summary>
		private static void InitLocalBackgroundImagePaths() {
			try {
				localBackgroundImagePaths.Clear();
				XDocument bgImageConfigDocument = GetBackgroundImageConfigDocument();
				if (bgImageConfigDocument != null) {
					var bgImageConfigQuery =
						from elem in bgImageConfigDocument.Element("BackgroundImageConfig").Elements("BackgroundImagePath")
						select (elem.Element("Part1").Value + @"\" + elem.Element("Part2").Value + @"\" + elem.Element("Part3").Value);
					// Document order is the order in which folders are tried, so earlier entries
					// win.
					foreach (string bgImageConfigItem in bgImageConfigQuery) {
						localBackgroundImagePaths.Add(bgImageConfigItem);
					}
				} else {
					throw new InvalidOperationException("Background image config file is missing or invalid.");
				}
			} catch (Exception ex) {
				// Cleared first so that a list left partly filled by a failed query does not mix
				// with the built-in order.
				localBackgroundImagePaths.Clear();
				localBackgroundImagePaths.Add(@"[loc]\[alert]\[generic]");
				localBackgroundImagePaths.Add(@"[generic]\[alert]\[generic]");
				localBackgroundImagePaths.Add(@"[loc]\[wx]\[season]");
				localBackgroundImagePaths.Add(@"[loc]\[wx]\[generic]");
				localBackgroundImagePaths.Add(@"[generic]\[wx]\[season]");
				localBackgroundImagePaths.Add(@"[generic]\[wx]\[generic]");
				localBackgroundImagePaths.Add(@"[loc]\[generic]\[season]");
				localBackgroundImagePaths.Add(@"[loc]\[generic]\[generic]");
				localBackgroundImagePaths.Add(@"[generic]\[generic]\[season]");
				localBackgroundImagePaths.Add(@"[generic]\[generic]\[generic]");
				Log.Warning("Error loading background path config file in InitLocalBackgroundImagePaths: {0}\n{1}. Using default order.", ex.Message, ex);
			}

		}


		private static XDocument GetBackgroundImageConfigDocument() {

			string xmlFilePath = Path.Combine(Config.ManagedConfigRoot, "BackgroundImageConfig.xml");

			if (!File.Exists(xmlFilePath)) {
				return null;
			}

			try {
				string xmlText = File.ReadAllText(xmlFilePath);

				XDocument xDoc = XDocument.Parse(xmlText);

				XmlSchemaSet schemas = new XmlSchemaSet();
				// A missing or unreadable schema file throws; the catch below logs it and returns
				// null.
				schemas.Add("", XmlReader.Create(Path.Combine(Config.XmlSchemaRoot, "BackgroundImageConfig.xsd")));

				bool errors = false;

				// Because a handler is given, validation problems are reported here instead of
				// thrown, so every error is logged and any single one makes the method return
				// null.
				xDoc.Validate(schemas, delegate(object o, ValidationEventArgs e) {
						Log.Error("BackgroundImageDataView: Validation error, loading {0} : {1}", xmlFilePath, e.Exception);
						errors = true;
					}
				);

				if (!errors) {
					return xDoc;
				} else {
					return null;
				}
			} catch (Exception ex) {
				Log.Error("BackgroundImageDataView: Error loading Background Image Config File {0} : {1}", xmlFilePath, ex.ToString());
				return null;
			}
		}
	}
}
