using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Checksums;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SELREFEN.Util.Logging;
using SELREFEN.Util;

namespace SELREFEN.SE.Util
{
    /// <summary>
    /// Static helpers for zipping, XML loading and validation, serialization, XSLT, file comparison
    /// and the system clock. Loaded schemas and compiled stylesheets are cached per file path and
    /// shared across threads.
    /// </summary>
    public class SETools
    {
        #region private members

        /// <summary>
        /// Cache of loaded XSD's
        /// </summary>
        private static FileObjectCache<XmlSchema> xsdCache = new FileObjectCache<XmlSchema>(GetXsd);

        /// <summary>
        /// Cache of loaded XSLT's
        /// </summary>
        private static FileObjectCache<XslCompiledTransform> xslCache = new FileObjectCache<XslCompiledTransform>(GetXsl);

        /// <summary>
        /// XSLT settings
        /// </summary>
        private static XsltSettings settings = new XsltSettings(false, true);

        /// <summary>
        /// Resolver for loading stylesheets
        /// </summary>
        private static XmlUrlResolver resolver = new XmlUrlResolver();

        /// <summary>
        /// Default xml writer settings for SerializeObject
        /// </summary>
        private static XmlWriterSettings defaultXmlWriterSettings = new XmlWriterSettings();

        /// <summary>
        /// Locker for multi-thread syncronization
        /// </summary>
        private static Object _locker = new Object();

        #endregion

        #region constructors
        /// <summary>
        /// Static constructor intitializes the static members
        /// </summary>
        static SETools()
        {
            // Without this, SerializeObject(object) would prefix every returned string with an XML
            // declaration.
            defaultXmlWriterSettings.OmitXmlDeclaration = true;
        }
        #endregion
        
        #region File Manipulation

        /// <summary>
        /// Zips a single file.  The file name must be a fully qualified pathname.
        ///    The zip file is written next to the original with a .zip extension.
        ///    Does not destroy the original file.  Hidden files are not zipped.
        /// </summary>
        /// <param name="fileName">Full pathname of the original file (does NOT destroy)</param>
        public static void ZipSingleFile(string fileName)
        {
            //New zip will have the same name as the old with a .zip extension
            try
            {
                // The zip path is created before the hidden check, so a hidden input still leaves
                // an empty zip file behind.
                string zipPath = Path.ChangeExtension(fileName, ".zip");
                using (ZipOutputStream zipOut = new ZipOutputStream(
                    new FileStream(zipPath, FileMode.Create, FileAccess.Write)))
                {
                    // Compression level on SharpZipLib's 0 to 9 scale; 5 trades speed against
                    // size.
                    zipOut.SetLevel(5);

                    FileInfo fi = new FileInfo(fileName);

                    // A hidden file is skipped; the using block still closes the stream, but no
                    // entry is written.
                    if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        return;
                    }

                    // Only the bare file name is stored, so the entry sits at the archive root
                    // with no directory part.
                    string entryName = fi.Name;
                    using (FileStream fs = File.OpenRead(fi.FullName))
                    {
                        ZipEntry newEntry = new ZipEntry(entryName);
                        zipOut.PutNextEntry(newEntry);
                        Toolbox.CopyStream(fs, zipOut);
                    }
                    // Finish writes the central directory; without it the archive cannot be read.
                    zipOut.Finish();
                }
            }
            catch (Exception ex) { Console.WriteLine(ex); throw; }
        }
        //END ZipSingleFile

        /// <summary>
        /// Add a file to a zipfile stream.  Used in ZipDirectory to compose entire zip
        /// The embedded structure of the zip will mimic the directory structure of the file system
        /// </summary>
        /// <param name="s">Input ZipOutputStream.  A previously built zip filw to append this 
        ///    file to</param>
        /// <param name="diskPath">The full path of thie file on the disk</param>
        /// <param name="zipPath">The local path (relative to the root directory once inside 
        ///    the zip file</param>
        private static void ZipDirectory(ZipOutputStream s, string diskPath, string zipPath)
        {
            // Files are written before subdirectories, so each directory's own files precede its
            // nested entries in the archive.
            foreach (FileInfo file in (new DirectoryInfo(diskPath)).GetFiles())
            {
                if ((file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    string disk = file.Name;
                    // The entry name is relative to the zipped root; at the top level zipPath is
                    // empty and the name is the file name alone.
                    string zip = Path.Combine(zipPath, disk);
                    using (FileStream fs = File.OpenRead(file.FullName))
                    {
                        ZipEntry entry = new ZipEntry(zip);
                        s.PutNextEntry(entry);
                        Toolbox.CopyStream(fs, s);
                    }
                }
            }
            foreach (string dir in Directory.GetDirectories(diskPath))
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    string disk = di.Name;
                    string zip = Path.Combine(zipPath, disk);
                    // The trailing slash marks the entry as a directory, so empty folders survive
                    // extraction.
                    ZipEntry entry = new ZipEntry(zip + "/");
                    s.PutNextEntry(entry);
                    // Recursion depth follows the folder depth; hidden folders are pruned together
                    // with their whole subtree.
                    ZipDirectory(s, dir, zip);
                }
            }
        }
        //END ZipDirectory

        /// <summary>
        /// Build a Zip file of a directory, including its non-hidden subdirectories.
        /// </summary>
        /// <param name="zipFile">the name of the zipfile to create</param>
        /// <param name="directory">the directory to zip</param>
        public static void ZipDirectory(string zipFile, string directory)
        {
            using (ZipOutputStream ZOS = new ZipOutputStream(new FileStream(zipFile, FileMode.Create, FileAccess.Write)))
            {
                ZOS.SetLevel(5);

                // Starting with an empty relative path keeps the root folder's own name out of the
                // entry names.
                ZipDirectory(ZOS, directory, string.Empty);

                ZOS.Finish();
            }
        }//END ZipDirectory


        /// <summary>
        /// Code to unzip a .zip archive.
        /// </summary>
        /// <param name="path">target directory for extracted files</param>
        /// <param name="file">file to be extracted</param>
        public static void Unzip(string path, string file)
        {
            
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(file)))
            {
                 try
                 {
                    // for each file that is extracted.
                    for (ZipEntry theEntry; (theEntry = s.GetNextEntry()) != null; )
                    {
                        //split file name into path and file name
                        string directoryName = Path.GetDirectoryName(theEntry.Name);
                        string fileName = Path.GetFileName(theEntry.Name);
                        // The target path is checked before anything is written, so an entry that
                        // would resolve outside the target directory throws.
                        string entryPath = CombineEntryPath(path, theEntry.Name);
                        //make the directory specified
                        Directory.CreateDirectory(CombineEntryPath(path, directoryName));

                        #region Extract the file to the directory if it's not a directory itself
                        // if the filename is empty.. must be a directory
                        if (fileName != String.Empty)
                        {
                            // open an output stream to a file to be outputted.
                            using (FileStream streamWriter = File.Create(entryPath))
                            {
                                // once the entire contents are read and transferred.. close the stream.
                                Int32 size; byte[] data = new byte[2048];

                                // Copies in 2 KB chunks until Read returns zero, which marks the
                                // end of the current entry.
                                while (true)
                                {
                                    // read data, and break the loop upon reading the end.
                                    size = s.Read(data, 0, data.Length);

                                    if (size <= 0)
                                    {
                                        break;
                                    }
                                    // write the output
                                    streamWriter.Write(data, 0, size);
                                }
                            }
                        }
                        #endregion 
                    }
                 }
                 finally
                 {
                     // The using block would also dispose the stream; this Close runs first and
                     // the second disposal has no effect.
                     s.Close();
                 }
            }
        }

        /// <summary>
        /// Combines a target directory with a zip entry name, requiring the result
        /// to lie within the target directory.
        /// </summary>
        /// <param name="baseDir">target directory</param>
        /// <param name="entryName">name of the zip entry</param>
        /// <returns>the combined path</returns>
        private static string CombineEntryPath(string baseDir, string entryName)
        {
            string combined = Path.Combine(baseDir, entryName);
            // Both paths are made absolute and stripped of trailing separators before they are
            // compared; an empty base means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to the root stops a sibling such as "C:\out2" from matching
            // "C:\out". The comparison ignores case, which suits Windows paths.
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("Zip entry '{0}' lies outside the target directory", entryName));
            }
            return combined;
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Loads a serialied object from an xml file given the specified Xml Schema
        /// </summary>
        /// <typeparam name="T">Generic Type of the current object to load</typeparam>
        /// <param name="xmlFile">full path to an xml file</param>
        /// <param name="xsdFile">full path to the XSD to validate the Xml file against</param>
        /// <returns>The deserialized object</returns>
        public static T DeserializeObject<T>(string xmlFile, string xsdFile)
        {
            string xsdFilePath = Toolbox.GetFilePath(xsdFile);
            Log.Debug(string.Format("Loading xml document {0} with xsd: {1}", xmlFile, xsdFilePath));

            // The same cached schema instance is returned to every caller for this path.
            XmlSchema xsd = xsdCache.Get(xsdFilePath);
            bool err = false;
            StringBuilder msg = new StringBuilder();
            //create XmlReaderSettings for validating
            XmlReaderSettings settings = new XmlReaderSettings();
            // Each call builds its own reader settings, so the captured err and msg flags belong
            // to this call only.
            lock (_locker) settings.Schemas.Add(xsd);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += delegate(object o, ValidationEventArgs e)
            {
                // Warnings are ignored; only errors fail the load.
                if (e.Severity == XmlSeverityType.Error)
                {
                    err = true;
                    msg.Append(e.Message);
                    msg.Append('\n');
                }
            };

            T result;
            // The global lock serializes every deserialization with the other validated loads,
            // since the reader validates against the shared cached schema instance.
            lock (_locker)
            using (XmlReader r = XmlReader.Create(xmlFile, settings))
            {
                //create the xml serializer
                XmlSerializer s = new XmlSerializer(typeof(T));
                result = (T)s.Deserialize(r);
            }

            // The object is fully deserialized before errors are checked, so a validation failure
            // discards it and throws with every collected message.
            if (err)
            {
                throw new Exception(msg.ToString());
            }
            return result;
        }//END DeserializeObject

        /// <summary>
        /// Loads a serialied object from an xml file, without Xsd validation
        /// </summary>
        /// <typeparam name="T">Generic Type of the current object to load</typeparam>
        /// <param name="xmlFile">full path to an xml file</param>
        /// <returns>The deserialized object</returns>
        public static T DeserializeObject<T>(string xmlFile)
        {
            using (XmlReader r = XmlReader.Create(xmlFile))
            {
                //create the xml serializer
                XmlSerializer s = new XmlSerializer(typeof(T));
                return (T)s.Deserialize(r);
            }
        }//END DeserializeObject

        /// <summary>
        /// Loads a serialied object from an xml file without Xsd validation requires
        /// known types, for use with standard types (e.g. ArrayList)
        /// </summary>
        /// <typeparam name="T">Generic Type of the current object to load</typeparam>
        /// <param name="xmlFile">full path to an xml file</param>
        /// <param name="extraTypes">extra types required to be known (@see XmlSerializer)</param>
        /// <returns>the deserialized object</returns>
        public static T DeserializeObject<T>(string xmlFile, System.Type[] extraTypes)
        {
            using (XmlReader r = XmlReader.Create(xmlFile))
            {
                //create the xml serializer
                XmlSerializer s = new XmlSerializer(typeof(T), extraTypes);
                return (T)s.Deserialize(r);
            }
        }//END DeserializeObject

        /// <summary>
        /// Sends a serilaiized object out to an xml file
        /// </summary>
        /// <typeparam name="T">Generic type of object</typeparam>
        /// <param name="value">object to serialize</param>
        /// <param name="xmlFile">target xml file</param>
        public static void SerializeObject<T>(T value, string xmlFile)
        {
            using (XmlWriter w = XmlWriter.Create(xmlFile))
            {
                XmlSerializer s = new XmlSerializer(typeof(T));
                s.Serialize(w, value);
            }
        }//END SerializeObject

        /// <summary>
        /// Returns a serialized object as an xml string
        /// </summary>
        /// <param name="value">object to serialize</param>
        /// <returns>xml string (not formatted)</returns>
        public static string SerializeObject(object value)
        {
            return SerializeObject(value, defaultXmlWriterSettings);
        }//END SerializeObject

        /// <summary>
        /// Returns a serialized object as an xml string
        /// </summary>
        /// <param name="value">object to serialize</param>
        /// <param name="writerSettings">settings to use for the XmlTextWriter</param>
        /// <returns>xml string (not formatted)</returns>
        public static string SerializeObject(object value, XmlWriterSettings writerSettings)
        {
            StringBuilder b = new StringBuilder();
            // Writing to a StringBuilder always gives UTF-16 text; the declaration, when it is not
            // omitted, says utf-16.
            using (XmlWriter w = XmlWriter.Create(b, writerSettings))
            {
                //NOTE: you can't cache the XmlSerializer on the value.GetType()
                //      because it might be an abstract type instead of a concrete
                //      type.  To handle this properly we must create the serializer
                //      for each serialization
                XmlSerializer s = new XmlSerializer(value.GetType());
                s.Serialize(w, value);
                // Returned before the writer is disposed; this works only because
                // XmlSerializer.Serialize flushes the writer when it finishes.
                return b.ToString();
            }
        }//END SerializeObject

        #endregion Serialization

        #region XML Transformation, Loading, etc

        /// <summary>
        /// Loads an xml document and validates against a schema.  This function
        /// is faster than combining the XmlDocument.Load() with Xml.Validation()
        /// because the validation is done while loading the xml for the first time
        /// </summary>
        /// <param name="xmlFile">target xml file</param>
        /// <param name="xsdFile">target xsd file</param>
        /// <returns>an XmlDocument object</returns>
        public static XmlDocument LoadXmlDocument(string xmlFile, string xsdFile)
        {
            using (XmlReader r = XmlReader.Create(xmlFile))
            {
                return LoadXmlDocument(r, new string[] { xsdFile });
            }
        }//END LoadXmlDocument

        /// <summary>
        /// Loads an xml document and validates against one or more xsd documents.
        /// </summary>
        /// <param name="xmlFile">the target xml file to load</param>
        /// <param name="xsdFiles">collection of xsd files used for validation</param>
        /// <returns>an XmlDocument instance valid against thhe given xsds</returns>
        public static XmlDocument LoadXmlDocument(string xmlFile, IEnumerable<string> xsdFiles)
        {
            using (XmlReader r = XmlReader.Create(xmlFile))
            {
                return LoadXmlDocument(r, xsdFiles);
            }
        }//END LoadXmlDocument

        /// <summary>
        /// Load from a string insetad of a file
        /// </summary>
        /// <param name="xml">the xml text to load</param>
        /// <param name="xsdFile">the xsd file used for validation</param>
        /// <returns>an XmlDocument instance valid against the given xsd</returns>
        public static XmlDocument LoadXmlString(string xml, string xsdFile)
        {
            using (XmlReader r = XmlReader.Create(new StringReader(xml)))
            {
                return LoadXmlDocument(r, new string[] { xsdFile });
            }
        }//END LoadXmlString

        /// <summary>
        /// Load from a string instead of file
        /// </summary>
        /// <param name="xml">the xml text to load</param>
        /// <param name="xsdFiles">collection of xsd files used for validation</param>
        /// <returns>an XmlDocument instance valid against the given xsds</returns>
        public static XmlDocument LoadXmlString(string xml, IEnumerable<string> xsdFiles)
        {
            using (XmlReader r = XmlReader.Create(new StringReader(xml)))
            {
                return LoadXmlDocument(r, xsdFiles);
            }
        }//END LoadXmlString

        /// <summary>
        /// Loads an xml dcument from an xmlreader and validates with xsds
        /// </summary>
        /// <param name="xmlReader">the reader to load from</param>
        /// <param name="xsdFiles">the collection of xsds used for validation</param>
        /// <returns>the loaded and validated XmlDocument</returns>
        private static XmlDocument LoadXmlDocument(XmlReader xmlReader, IEnumerable<string> xsdFiles)
        {
            // A single global lock serializes every validated load, including the cache lookups
            // and the schema set build.
            lock (_locker)
            {
                XmlSchemaSet xsds = new XmlSchemaSet();
                // With null or no schemas, schema validation runs against an empty set.
                if (xsdFiles != null)
                {
                    foreach (string xsdName in xsdFiles)
                    {
                        string xsd = Toolbox.GetFilePath(xsdName);
                        XmlSchema x = xsdCache.Get(xsd);
                        xsds.Add(x);
                    }
                }

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas = xsds;
                bool valErr = false;
                StringBuilder sb = new StringBuilder();
                settings.ValidationEventHandler += delegate(object sender, ValidationEventArgs args)
                {
                    // Warnings are also counted here, unlike in DeserializeObject.
                    valErr = true;
                    sb.AppendLine(args.Message);
                };

                XmlDocument doc = new XmlDocument();
                // Wrapping the caller's reader adds validation on top without reopening the
                // source.
                using (XmlReader r = XmlReader.Create(xmlReader, settings))
                {
                    doc.Load(r);
                }

                if (valErr)
                {
                    // The document is fully loaded before this point, but it is dropped whenever
                    // any validation event fired.
                    throw new XmlSchemaValidationException(sb.ToString());
                }

                return doc;
            }
        }//END LoadXmlDocument

        /// <summary>
        /// Apply an XSL transformation loaded from the given file
        /// </summary>
        /// <param name="doc">the document to translate</param>
        /// <param name="xslFile">the xsl file for the translation</param>
        /// <param name="xslArgs">list of arguments</param>
        /// <returns>the indented result of the transformation</returns>
        public static string TranslateXmlDoc(IXPathNavigable doc, string xslFile, XsltArgumentList xslArgs)
        {
            // The cache key is the raw xslFile, while GetXsl resolves it through
            // Toolbox.GetFilePath.
            XslCompiledTransform xslt = xslCache.Get(xslFile);
            StringBuilder b = new StringBuilder();
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(b)))
            {
                w.Formatting = Formatting.Indented;
                // The output is indented, so text-node whitespace in the result may differ from
                // what the stylesheet produced.
                xslt.Transform(doc, xslArgs, w);
            }
            return b.ToString();
        }//END TranslateXmlDoc

        /// <summary>
        /// Apply an XSL transformation loaded from the given file and return the result as an XmlDocument
        /// </summary>
        /// <param name="doc">the document to translate</param>
        /// <param name="xslFile">the xsl file for the translation</param>
        /// <param name="xslArgs">list of arguments</param>
        /// <returns>the result of the transformation</returns>
        public static XmlDocument TranslateXmlDocument(IXPathNavigable doc, string xslFile, XsltArgumentList xslArgs)
        {
            string xmlResult = TranslateXmlDoc(doc, xslFile, xslArgs);
            XmlDocument result = new XmlDocument();
            // This fails unless the transform output is a well-formed document with a single root
            // element.
            result.LoadXml(xmlResult);
            return result;
        }//END TranslateXmlDocument

        /// <summary>
        /// Apply an already compiled XSL transformation
        /// </summary>
        /// <param name="doc">the document to translate</param>
        /// <param name="xslt">the compiled transformation</param>
        /// <param name="xslArgs">list of arguments</param>
        /// <returns>the indented result of the transformation</returns>
        public static string TranslateXmlDoc(IXPathNavigable doc, XslCompiledTransform xslt, XsltArgumentList xslArgs)
        {
            StringBuilder b = new StringBuilder();
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(b)))
            {
                w.Formatting = Formatting.Indented;
                xslt.Transform(doc, xslArgs, w);
            }
            return b.ToString();
        }//END TranslateXmlDoc

        /// <summary>
        /// Apply an already compiled XSL transformation and return the result as an XmlDocument
        /// </summary>
        /// <param name="doc">the document to translate</param>
        /// <param name="xslt">the compiled transformation</param>
        /// <param name="xslArgs">list of arguments</param>
        /// <returns>the result of the transformation</returns>
        public static XmlDocument TranslateXmlDocument(IXPathNavigable doc, XslCompiledTransform xslt, XsltArgumentList xslArgs)
        {
            string xmlResult = TranslateXmlDoc(doc, xslt, xslArgs);
            XmlDocument result = new XmlDocument();
            result.LoadXml(xmlResult);
            return result;
        }//END TranslateXmlDocument

        /// <summary>
        /// Loads an xsd rule from disk
        /// </summary>
        /// <param name="name">rule name</param>
        /// <returns>loaded rule</returns>
        private static XmlSchema GetXsd(string name)
        {
            using (Stream fs = File.OpenRead(Toolbox.GetFilePath(name)))
            {
                // A null validation handler means schema syntax errors are thrown as exceptions.
                return XmlSchema.Read(fs, null);
            }
        }//END GetXsd

        /// <summary>
        /// Loads an xslt rule from disk
        /// </summary>
        /// <param name="name">rule name</param>
        /// <returns>loaded rule</returns>
        private static XslCompiledTransform GetXsl(string name)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Toolbox.GetFilePath(name), settings, resolver);
            return xslt;
        }//END GetXsl

        /// <summary>
        /// Clears temporary files generated by the cached compiled transforms
        /// </summary>
        public static void ClearTemps()
        {
            // Only removes the files; the cached transforms stay in the cache.
            foreach (KeyValuePair<string, XslCompiledTransform> kvp in xslCache.Items)
            {
                Console.WriteLine("Removing temporary files for " + kvp.Key);
                kvp.Value.TemporaryFiles.Delete();
            }
        }
        #endregion

        #region File Comparison - IO.Streams and FileInfo
        /// <summary>
        /// This method accepts two streams and the extent of both.
        /// It steps through both streams comparing every byte
        /// It returns true if all bytes up to the given length are equal
        /// and false as soon as one byte is different.
        /// Both streams are disposed.
        /// </summary>
        /// <param name="s1">Input Stream 1</param>
        /// <param name="s2">Input Stream 2</param>
        /// <param name="length">Length of desired comparison</param>
        /// <returns>true if the compared bytes are equal</returns>
        public static bool CompareStreams(Stream s1, Stream s2, long length)
        {
            // Create byte arrays to read data from each file.
            byte[] firstArray = new byte[4096];
            byte[] secondArray = new byte[4096];

            // The streams passed in are disposed here, even for callers who opened them
            // themselves.
            using (Stream ss1 = s1)
            using (Stream ss2 = s2)
            {
                while (length > 0)
                {
                    // Read and compare a[] size of bytes.
                    int readBytes = firstArray.Length;
                    // The last chunk is cut down to the bytes still left to compare; for example,
                    // length 10000 gives reads of 4096, 4096 and 1808.
                    if (readBytes > length)
                    {
                        readBytes = (int)length;
                    }
                    length -= readBytes;

                    // The counts returned by Read are not checked; the comparison assumes each
                    // read fills the requested count.
                    s1.Read(firstArray, 0, readBytes);
                    s2.Read(secondArray, 0, readBytes);

                    for (int pos = 0; pos < readBytes; ++pos)
                    {
                        if (firstArray[pos] != secondArray[pos])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }//END CompareStreams

        /// <summary>
        /// This method uses FileStreams to open the files passed in and create streams
        /// of those files for comparison in the CompareStreams method.  It then
        /// calls that routine to step through both streams and compare them on a 
        /// byte by byte basis (essentially a diff). 
        /// </summary>
        /// <param name="file1">Input full path name of file 1</param>
        /// <param name="file2">Input full path name of file 2</param>
        /// <returns>true if both files have the same contents</returns>
        public static bool CompareFiles(string file1, string file2)
        {
            // Identical path strings return true without opening either file; differently spelled
            // paths to the same file are opened twice.
            if (file1 == file2)
            {
                return true;
            }

            FileStream sf1 = null;
            FileStream sf2 = null;

            try
            {
                // The files are opened for reading only and shared with other processes, so
                // read-only files can be compared.
                sf1 = new FileStream(file1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                sf2 = new FileStream(file2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Files of different length cannot be equal.
                if (sf1.Length != sf2.Length)
                {
                    // Return false to indicate files are different.
                    return false;
                }
                return CompareStreams(sf1, sf2, sf1.Length);
            }
            catch (Exception ex)
            {
                Log.Debug(ex);
                // Rethrowing with "throw ex" resets the stack trace to this point.
                throw ex;
            }
            finally
            {
                if (sf1 != null)
                    sf1.Close();
                if (sf2 != null)
                    sf2.Close();
            }
        }//END CompareFiles
         
        #endregion

        #region LocalMachineTime
        /// <summary>
        /// GetLocalTime and GetSystemTime are void in Win32, so the bool returned from these two
        /// imports has no meaning.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetLocalTime", SetLastError = true)]
        static extern bool GetLTime(out LOCALTIME systemTime);
        [DllImport("kernel32", EntryPoint = "SetLocalTime", SetLastError = true)]
        static extern bool SetLTime(ref LOCALTIME systemTime);

        [DllImport("kernel32", EntryPoint = "GetSystemTime", SetLastError = true)]
        static extern bool GetSTime(out LOCALTIME systemTime);
        /// <summary>
        /// Win32 SetSystemTime takes UTC, whereas SetLocalTime takes local time. Both need the
        /// system-time privilege and return false without it.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "SetSystemTime", SetLastError = true)]
        static extern bool SetSTime(ref LOCALTIME systemTime);

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields in this exact order. Do not
        /// reorder them or change their types.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct LOCALTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;

            public override string ToString()
            {
                String s = "{0}:{1}:{2}:{3} {4}/{5}/{6}";
                // Prints as h:m:s:ms M/d/yyyy with no zero padding.
                return string.Format(s, wHour, wMinute, wSecond, wMilliseconds, wMonth, wDay, wYear);
            }
        }
        //END LOCALTIME Struct

        public static bool GetLocalTime(out LOCALTIME lTime)
        {
            lTime = new LOCALTIME();
            try
            {
                return GetLTime(out lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }

        public static bool SetLocalTime(ref LOCALTIME lTime)
        {
            try
            {
                return SetLTime(ref lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }

        public static bool GetSystemTime(out LOCALTIME lTime)
        {
            lTime = new LOCALTIME();
            try
            {
                return GetSTime(out lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }

        public static bool SetSystemTime(ref LOCALTIME lTime)
        {
            try
            {
                return SetSTime(ref lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }
        #endregion

        #region ProcessManager
        /// <summary>
        /// The states fire in pairs, before and after each start, level change and stop.
        /// </summary>
        public enum ProcessChangeStates { PRESTART, POSTSTART, PRELEVELCHANGE,
            POSTLEVELCHANGE, PRESTOP, POSTSTOP };

        public delegate void ProcessStateChangeDelegate(SETools.ProcessChangeStates arg);
        #endregion

    }
}
