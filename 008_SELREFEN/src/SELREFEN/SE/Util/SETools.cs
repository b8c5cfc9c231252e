/*
 * Static helpers: zip and unzip with a check that keeps extracted paths inside the target folder;
 * XML serialization, and deserialization with schema validation; XSLT transforms; stream and file
 * comparison; and reading or setting the Windows clock through P/Invoke. Schemas and compiled
 * stylesheets are loaded once per path by two FileObjectCache instances, whose loaders are GetXsd
 * and GetXsl. A single lock, _locker, is shared by the schema-validated load paths, so those calls
 * run one at a time across threads. The static constructor configures defaultXmlWriterSettings
 * before any serialization call can use it.
 */
namespace SELREFEN.SE.Util
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using ICSharpCode.SharpZipLib.Zip;
    using SELREFEN.Util;
    using SELREFEN.Util.Logging;

    public class SETools
    {
        public delegate void ProcessStateChangeDelegate(ProcessChangeStates arg);

        /// <summary>
        /// The values come in pre/post pairs around start, level change and stop, numbered 0 to 5
        /// in that order.
        /// </summary>
        public enum ProcessChangeStates
        {
            PRESTART = 0,
            POSTSTART = 1,
            PRELEVELCHANGE = 2,
            POSTLEVELCHANGE = 3,
            PRESTOP = 4,
            POSTSTOP = 5
        }

        #region Compiled Transform Caching

        /// <summary>
        /// Keyed by the resolved schema path. GetXsd is given to the cache as its loader.
        /// </summary>
        static private FileObjectCache<XmlSchema> xsdCache = new FileObjectCache<XmlSchema>(new FileObjectCache<System.Xml.Schema.XmlSchema>.Loader(GetXsd));
        /// <summary>
        /// Keyed by the xsl name as the caller passes it. GetXsl resolves that name to a file path
        /// itself.
        /// </summary>
        static private FileObjectCache<XslCompiledTransform> xslCache = new FileObjectCache<XslCompiledTransform>(new FileObjectCache<System.Xml.Xsl.XslCompiledTransform>.Loader(GetXsl));
        /// <summary>
        /// The first argument disables the XSLT document() function and the second enables embedded
        /// script blocks in stylesheets.
        /// </summary>
        static XsltSettings settings = new XsltSettings(false, true);
        /// <summary>
        /// Used when loading a stylesheet, to resolve xsl:import and xsl:include references.
        /// </summary>
        static XmlUrlResolver resolver = new XmlUrlResolver();

        #endregion

        #region Win32 API Time Functions and Structures

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields in this exact order, kept in
        /// order by sequential layout. Reordering or resizing a field would corrupt the values that
        /// are marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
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

            /// <summary>
            /// Prints hour:minute:second:milliseconds, then month/day/year, without padding, so 9 h
            /// 5 min 7 s 30 ms begins "9:5:7:30".
            /// </summary>
            public override string ToString()
            {
                string s = "{0}:{1}:{2}:{3} {4}/{5}/{6}";
                return String.Format(s, wHour, wMinute, wSecond, wMilliseconds, wMonth, wDay, wYear);
            }
        }

        /// <summary>
        /// These private externs are wrapped by the public methods below. SetLastError lets a
        /// caller read the Win32 error code after a false result.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetLocalTime", SetLastError = true)]
        extern static private bool GetLTime(out LOCALTIME systemTime);

        [DllImport("kernel32", EntryPoint = "SetLocalTime", SetLastError = true)]
        extern static private bool SetLTime(ref LOCALTIME systemTime);

        [DllImport("kernel32", EntryPoint = "GetSystemTime", SetLastError = true)]
        extern static private bool GetSTime(out LOCALTIME systemTime);

        [DllImport("kernel32", EntryPoint = "SetSystemTime", SetLastError = true)]
        extern static private bool SetSTime(ref LOCALTIME systemTime);

        #endregion

        /// <summary>
        /// Field initializers run before this body, so defaultXmlWriterSettings already exists
        /// here. Omitting the declaration makes SerializeObject(object) return XML without an
        /// &lt;?xml?&gt; header.
        /// </summary>
        static SETools()
        {
            defaultXmlWriterSettings.OmitXmlDeclaration = true;
        }

        #region ZIP Utilities

        /// <summary>
        /// The archive goes next to the source with its extension replaced, so "a.txt" becomes
        /// "a.zip". It holds a single entry named after the file, with compression level 5.
        /// </summary>
        static public void ZipSingleFile(string fileName)
        {
            try
            {
                string zipFile = Path.ChangeExtension(fileName, ".zip");
                using (ZipOutputStream s = new ZipOutputStream(new FileStream(zipFile, FileMode.Create, FileAccess.Write)))
                {
                    s.SetLevel(5);
                    FileInfo fileInfo = new FileInfo(fileName);
                    // A hidden source returns before any entry is added, and by then the .zip file
                    // has already been created.
                    if ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        return;
                    }

                    string entryName = fileInfo.Name;
                    using (FileStream fs = File.OpenRead(fileInfo.FullName))
                    {
                        ZipEntry entry = new ZipEntry(entryName);
                        s.PutNextEntry(entry);
                        Toolbox.CopyStream(fs, s);
                    }

                    s.Finish();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // A bare throw rethrows with the original stack trace after the exception has been
                // printed to the console.
                throw;
            }
        }

        /// <summary>
        /// Adds one folder level to an open stream: first its non-hidden files, then, for each
        /// non-hidden subfolder, a directory entry ending in "/", followed by a recursive call with
        /// the extended entry prefix.
        /// </summary>
        static private void ZipDirectory(ZipOutputStream s, string diskPath, string zipPath)
        {
            DirectoryInfo di = new DirectoryInfo(diskPath);
            // write files first
            FileInfo[] fis = di.GetFiles();
            foreach (FileInfo fileInfo in fis)
            {
                if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    string entryName = fileInfo.Name;
                    string zipEntryName = Path.Combine(zipPath, entryName);
                    using (FileStream fs = File.OpenRead(fileInfo.FullName))
                    {
                        ZipEntry entry = new ZipEntry(zipEntryName);
                        s.PutNextEntry(entry);
                        Toolbox.CopyStream(fs, s);
                    }
                }
            }
            // now recurse
            string[] dirs = Directory.GetDirectories(diskPath);
            foreach (string dir in dirs)
            {
                DirectoryInfo dinfo = new DirectoryInfo(dir);
                if ((dinfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    string entryName = dinfo.Name;
                    string zipDirName = Path.Combine(zipPath, entryName);
                    // make directory entry first
                    ZipEntry entry = new ZipEntry(zipDirName + "/");
                    s.PutNextEntry(entry);
                    ZipDirectory(s, dir, zipDirName);
                }
            }
        }

        /// <summary>
        /// The starting prefix is empty, so top-level files appear by name alone and the folder
        /// itself gets no entry.
        /// </summary>
        static public void ZipDirectory(string zipFile, string directory)
        {
            using (ZipOutputStream s = new ZipOutputStream(new FileStream(zipFile, FileMode.Create, FileAccess.Write)))
            {
                s.SetLevel(5);
                ZipDirectory(s, directory, String.Empty);
                s.Finish();
            }
        }

        /// <summary>
        /// Entries are extracted in stream order. Every target path goes through GetExtractPath,
        /// whose IOException stops the loop; files written before that point remain on disk.
        /// </summary>
        static public void Unzip(string path, string file)
        {
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(file)))
            {
                try
                {
                    ZipEntry theEntry;
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        // A directory-only entry such as "sub/" gives an empty file name, so only
                        // its folder is created and no file is written.
                        string dirname = Path.GetDirectoryName(theEntry.Name);
                        string filename = Path.GetFileName(theEntry.Name);

                        // create directory
                        Directory.CreateDirectory(GetExtractPath(path, dirname));

                        if (filename != String.Empty)
                        {
                            // write file
                            using (FileStream streamWriter = File.Create(GetExtractPath(path, theEntry.Name)))
                            {
                                // Read returns data only from the current entry and returns 0 at
                                // its end, which is what ends the copy loop.
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    int size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    s.Close();
                }
            }
        }

        /// <summary>
        /// Resolves an entry against the base folder, which defaults to the current directory when
        /// basePath is null or empty, and throws if the result leaves that folder. With root
        /// "C:\out", the entry "..\x" resolves to "C:\x", and "C:\out2\x" fails too, because the
        /// prefix carries a trailing separator. An empty entry resolves to root itself and is
        /// allowed.
        /// </summary>
        static private string GetExtractPath(string basePath, string entryName)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath);
            string full = Path.GetFullPath(Path.Combine(root, entryName ?? String.Empty));
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !String.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Zip entry lies outside the target folder: " + entryName);
            }
            return full;
        }

        #endregion

        #region Deserialization Functions

        /// <summary>
        /// The schema path is resolved with Toolbox.GetFilePath, while xmlFile is used as given.
        /// Only Error-severity events count as failures, and warnings are ignored. The whole object
        /// is deserialized first, then an Exception is thrown with the collected messages, one per
        /// line.
        /// </summary>
        static public T DeserializeObject<T>(string xmlFile, string xsdFile)
        {
            string xsdFilePath = Toolbox.GetFilePath(xsdFile);
            Log.Debug(String.Format("Loading xml document {0} with xsd: {1}", xmlFile, xsdFilePath));
            XmlSchema schema = xsdCache.Get(xsdFilePath);
            bool valErr = false;
            StringBuilder msg = new StringBuilder();
            XmlReaderSettings rs = new XmlReaderSettings();
            // The cached XmlSchema is shared by every caller, so it is added under the same lock
            // that LoadXmlDocument holds while building its schema set.
            lock (_locker) rs.Schemas.Add(schema);
            rs.ValidationType = ValidationType.Schema;
            rs.ValidationEventHandler += delegate(object o, ValidationEventArgs e)
                                         {
                                             if (e.Severity == XmlSeverityType.Error)
                                             {
                                                 valErr = true;
                                                 msg.Append(e.Message);
                                                 msg.Append('\n');
                                             }
                                         };
            lock (_locker)
            {
                using (XmlReader xmlReader = XmlReader.Create(xmlFile, rs))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(T));
                    T t = (T)ser.Deserialize(xmlReader);
                    if (valErr)
                    {
                        throw new Exception(msg.ToString());
                    }
                    return t;
                }
            }
        }

        static public T DeserializeObject<T>(string xmlFile)
        {
            using (XmlReader xmlReader = XmlReader.Create(xmlFile))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                return (T)ser.Deserialize(xmlReader);
            }
        }

        /// <summary>
        /// extraTypes tells XmlSerializer about derived types that may appear in the XML in place
        /// of T. No schema validation is done here.
        /// </summary>
        static public T DeserializeObject<T>(string xmlFile, Type[] extraTypes)
        {
            using (XmlReader xmlReader = XmlReader.Create(xmlFile))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T), extraTypes);
                return (T)ser.Deserialize(xmlReader);
            }
        }

        #endregion

        #region XML Serialization

        /// <summary>
        /// The serializer is built for T, not for the runtime type of value, and the default writer
        /// settings keep the XML declaration.
        /// </summary>
        static public void SerializeObject<T>(T value, string xmlFile)
        {
            using (XmlWriter xmlWriter = XmlWriter.Create(xmlFile))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                ser.Serialize(xmlWriter, value);
            }
        }

        /// <summary>
        /// This instance is shared, so a change to it affects every later call to
        /// SerializeObject(object).
        /// </summary>
        static readonly XmlWriterSettings defaultXmlWriterSettings = new XmlWriterSettings();

        static public string SerializeObject(object value)
        {
            return SerializeObject(value, defaultXmlWriterSettings);
        }

        /// <summary>
        /// The serializer uses value.GetType(), so a null value throws before anything is written.
        /// </summary>
        static public string SerializeObject(object value, XmlWriterSettings writerSettings)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter xmlWriter = XmlWriter.Create(sb, writerSettings))
            {
                XmlSerializer ser = new XmlSerializer(value.GetType());
                ser.Serialize(xmlWriter, value);
                return sb.ToString();
            }
        }

        #endregion

        #region XmlDocument loading/validation

        /// <summary>
        /// A single schema name is wrapped in an array, and the reader is disposed once the
        /// document has loaded.
        /// </summary>
        static public XmlDocument LoadXmlDocument(string xmlFile, string xsdFile)
        {
            using (XmlReader xmlReader = XmlReader.Create(xmlFile))
            {
                return LoadXmlDocument(xmlReader, new string[] { xsdFile });
            }
        }

        static public XmlDocument LoadXmlDocument(string xmlFile, IEnumerable<string> xsdFiles)
        {
            using (XmlReader xmlReader = XmlReader.Create(xmlFile))
            {
                return LoadXmlDocument(xmlReader, xsdFiles);
            }
        }

        static public XmlDocument LoadXmlString(string xml, string xsdFile)
        {
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
            {
                return LoadXmlDocument(xmlReader, new string[] { xsdFile });
            }
        }

        static public XmlDocument LoadXmlString(string xml, IEnumerable<string> xsdFiles)
        {
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
            {
                return LoadXmlDocument(xmlReader, xsdFiles);
            }
        }

        /// <summary>
        /// One lock for all threads, held while cached schemas are added to a set and while a
        /// validated document is read.
        /// </summary>
        static object _locker = new object();

        /// <summary>
        /// A fresh XmlSchemaSet is built from cached schemas on each call, and a null xsdFiles
        /// gives an empty set. Here every validation event, whatever its severity, marks a failure.
        /// The document is loaded in full first, and then an XmlSchemaValidationException carrying
        /// all the messages, one per line, is thrown.
        /// </summary>
        static private XmlDocument LoadXmlDocument(XmlReader xmlReader, IEnumerable<string> xsdFiles)
        {
            lock (_locker)
            {
                XmlSchemaSet schema = new XmlSchemaSet();

                if (xsdFiles != null)
                {
                    foreach (string xsdFile in xsdFiles)
                    {
                        string xsdFilePath = Toolbox.GetFilePath(xsdFile);
                        XmlSchema sch = xsdCache.Get(xsdFilePath);
                        schema.Add(sch);
                    }
                }

                System.Xml.XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.Schemas = schema;

                bool valErr = false;
                StringBuilder sb = new StringBuilder();

                readerSettings.ValidationEventHandler += delegate(object sender, ValidationEventArgs args)
                                                          {
                                                              valErr = true;
                                                              sb.AppendLine(args.Message);
                                                          };

                XmlDocument doc = new XmlDocument();
                // Wrapping the caller's reader adds a validating layer on top of it.
                using (XmlReader reader = XmlReader.Create(xmlReader, readerSettings))
                {
                    doc.Load(reader);
                }
                if (valErr)
                {
                    throw new XmlSchemaValidationException(sb.ToString());
                }
                return doc;
            }
        }

        #endregion

        #region XML Transformations

        /// <summary>
        /// Gets the compiled stylesheet from the cache and writes the transform's output as
        /// indented XML into a string.
        /// </summary>
        static public string TranslateXmlDoc(IXPathNavigable doc, string xslFile, XsltArgumentList xslArgs)
        {
            XslCompiledTransform xslt = xslCache.Get(xslFile);
            StringBuilder output = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(output)))
            {
                writer.Formatting = Formatting.Indented;
                xslt.Transform(doc, xslArgs, writer);
            }
            return output.ToString();
        }

        /// <summary>
        /// The string is parsed again, so the transform must produce a well-formed document with a
        /// single root; text-only output makes LoadXml throw.
        /// </summary>
        static public XmlDocument TranslateXmlDocument(IXPathNavigable doc, string xslFile, XsltArgumentList xslArgs)
        {
            string xml = TranslateXmlDoc(doc, xslFile, xslArgs);

            XmlDocument output = new XmlDocument();
            output.LoadXml(xml);
            return output;
        }

        /// <summary>
        /// Same as the cached overload, but uses a compiled transform that the caller supplies and
        /// skips the cache.
        /// </summary>
        static public string TranslateXmlDoc(IXPathNavigable doc, XslCompiledTransform xslt, XsltArgumentList xslArgs)
        {
            StringBuilder output = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(output)))
            {
                writer.Formatting = Formatting.Indented;
                xslt.Transform(doc, xslArgs, writer);
            }
            return output.ToString();
        }

        static public XmlDocument TranslateXmlDocument(IXPathNavigable doc, XslCompiledTransform xslt, XsltArgumentList xslArgs)
        {
            string xml = TranslateXmlDoc(doc, xslt, xslArgs);

            XmlDocument output = new XmlDocument();
            output.LoadXml(xml);
            return output;
        }

        #endregion

        #region XSD and XSL file loaders

        /// <summary>
        /// The null handler means that errors in the schema throw XmlSchemaException instead of
        /// being reported.
        /// </summary>
        static private XmlSchema GetXsd(string name)
        {
            using (Stream s = File.OpenRead(Toolbox.GetFilePath(name)))
            {
                return XmlSchema.Read(s, null);
            }
        }

        /// <summary>
        /// Loads with the shared settings, which allow embedded script, and with the shared
        /// resolver.
        /// </summary>
        static private XslCompiledTransform GetXsl(string name)
        {
            XslCompiledTransform xct = new XslCompiledTransform();
            xct.Load(Toolbox.GetFilePath(name), settings, resolver);
            return xct;
        }

        /// <summary>
        /// Deletes the temporary files that each cached compiled stylesheet keeps in its
        /// TemporaryFiles collection.
        /// </summary>
        static public void ClearTemps()
        {
            foreach (var item in xslCache.Items)
            {
                Console.WriteLine("Removing temporary files for " + item.Key);
                item.Value.TemporaryFiles.Delete();
            }
        }
        #endregion

        #region File Comparison

        /// <summary>
        /// Compares the first length bytes in chunks of 4096, so 10000 bytes are read as 4096, 4096
        /// and 1808. The using blocks dispose both streams on every return, including the early
        /// false. A length of 0 returns true without reading.
        /// </summary>
        static public bool CompareStreams(Stream s1, Stream s2, long length)
        {
            byte[] b1 = new byte[4096];
            byte[] b2 = new byte[4096];

            using (s1)
            {
                using (s2)
                {
                    long remaining = length;

                    while (remaining > 0)
                    {
                        int len = b1.Length;
                        if (len > remaining)
                        {
                            len = (int)remaining;
                        }
                        remaining -= len;
                        s1.Read(b1, 0, len);
                        s2.Read(b2, 0, len);
                        for (int i = 0; i < len; i++)
                        {
                            if (b1[i] != b2[i])
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Identical path strings return true without opening either file. Otherwise a length
        /// mismatch returns false before any byte is read. FileShare.ReadWrite lets files that
        /// another process has open for writing still be read.
        /// </summary>
        static public bool CompareFiles(string file1, string file2)
        {
            FileStream fs1 = null;
            FileStream fs2 = null;

            if (file1 == file2)
            {
                return true;
            }

            try
            {
                fs1 = new FileStream(file1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs2 = new FileStream(file2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                if (fs1.Length != fs2.Length)
                {
                    return false;
                }

                return CompareStreams(fs1, fs2, fs1.Length);
            }
            catch (Exception e)
            {
                // The exception is logged at debug level and then passed on to the caller.
                Log.Debug(e);
                throw e;
            }
            finally
            {
                if (fs1 != null)
                {
                    fs1.Close();
                }
                if (fs2 != null)
                {
                    fs2.Close();
                }
            }
        }

        #endregion

        #region Win32 API Time Functions

        /// <summary>
        /// The out struct is zeroed first, so callers get a default value if the native call
        /// throws, for example when kernel32 cannot be loaded. A false result from the API itself
        /// comes back without any logging.
        /// </summary>
        static public bool GetLocalTime(out LOCALTIME lTime)
        {
            lTime = new LOCALTIME();
            try
            {
                return GetLTime(out lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the clock from local-time fields. A false result means the operating system
        /// refused, and the reason is in the last Win32 error.
        /// </summary>
        static public bool SetLocalTime(ref LOCALTIME lTime)
        {
            try
            {
                return SetLTime(ref lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the clock in UTC into the same struct layout.
        /// </summary>
        static public bool GetSystemTime(out LOCALTIME lTime)
        {
            lTime = new LOCALTIME();
            try
            {
                return GetSTime(out lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The fields are treated as UTC, unlike SetLocalTime.
        /// </summary>
        static public bool SetSystemTime(ref LOCALTIME lTime)
        {
            try
            {
                return SetSTime(ref lTime);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return false;
        }

        #endregion
    }
}
