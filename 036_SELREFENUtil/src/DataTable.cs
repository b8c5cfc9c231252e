using System;
using System.Xml;
using System.Xml.Xsl;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util
{
    /// <summary>
    /// Base for lookup tables loaded from an XML file, optionally passed first through an XSLT
    /// stylesheet.
    /// </summary>
    public abstract class DataTable : Disposable
    {
        protected bool hasXsl = false;
        protected String fullPathname;
        protected String uriPath;

        public abstract int Count();
        public abstract void ReLoad();

        protected Stream CreateDataStream()
        {
            Stream fs;

            // With a stylesheet the transformed document is built in memory and read from there;
            // otherwise the file is read directly.
            if (hasXsl)
            {
                fs = new MemoryStream();

                //Create an XslCompiledTransform object.  (needs .NET 3.5 sp1) 
                XslCompiledTransform transform = new XslCompiledTransform();

                //Create an XsltSettings object with script enabled.
                XsltSettings settings = new XsltSettings();
                // Script blocks in the stylesheet are allowed to run, so the stylesheet file must
                // come from a controlled location.
                settings.EnableScript = true;

                //Load the stylesheet.
                transform.Load(uriPath, settings, new XmlUrlResolver());

                //Execute the transform and save the output to a file.
                XsltArgumentList args = new XsltArgumentList();

                // The memory stream is left positioned at its end; Deserialize rewinds it to zero
                // before reading.
                transform.Transform(fullPathname, args, fs);
            }
            else
            {
                fs = File.OpenRead(fullPathname);
            }

            return fs;
        }
    }

    /// <remarks>
    ///  A "table" is an XML file holding a list of key/value entries.  You can use the
    ///  DataTableDictionary by constructing an object with the file name.
    ///  If you give the constructor a callback it will be called when the file reloads.  The "dt"
    ///  object will be of the DataTableDictionary type which will enable you to export the new dictionary.
    /// </remarks>
    public class DataTableDictionary<Tkey, Tval> : DataTable
    {
        /// <summary>
        /// Every access locks this instance, so readers never see a table half way through a
        /// reload.
        /// </summary>
        private Dictionary<Tkey, Tval> dict = new Dictionary<Tkey, Tval>();

        public delegate void ReloadEvent(DataTableDictionary<Tkey, Tval> dt);

        private ReloadEvent callbackDelegate;

        public DataTableDictionary(string path) : this(path, null, null) { }

        public DataTableDictionary(string path, string uri) : this(path, null, uri) { }

        public DataTableDictionary(string path, ReloadEvent callbackRoutine) : this(path, callbackRoutine, null) { }

        /// <summary>
        ///     A DataTableDictionary can be instantiated with a user supplied delegate.  This call back
        ///     is a ReloadEvent, which send the DataTableDictionary object "(this)" to the user so the
        ///     object can be used to retrieve the new information.
        ///     If this constructor is called with a URI string and a XSLT transform attached to the URI.
        ///     The transformed XML document will be read instead of the file.  For this to work the source
        ///     file must be a XML document wrapped in row tags.
        /// </summary>
        /// <param name="callbackRoutine">The ReloadEvent enables the TDD object call back function that you
        /// need to use the new information from the new tdd list.</param>
        /// <param name="path">The path and file name to the data file being construct from.</param>
        /// <param name="uri">For XML data sources, the uri of the xlst tranformer. </param>
        public DataTableDictionary(string path, ReloadEvent callbackRoutine, string uri)
        {
            Stream fs = null;

            // A non-null uri switches CreateDataStream to the XSLT path for this and every later
            // reload.
            if (uri != null)
            {
                uriPath = Toolbox.GetFilePath(uri);
                hasXsl = true;
            }

            callbackDelegate = callbackRoutine;
            fullPathname = Toolbox.GetFilePath(path);

            try
            {
                fs = CreateDataStream();
                LoadData(fs);
            }
            catch (Exception e)
            {
                Log.Error("DataTableDictionary Exception: {0}.", e.Message);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        public override void ReLoad()
        {
            Stream fs = null;

            try
            {
                fs = CreateDataStream();
                LoadData(fs);
            }
            catch (Exception e)
            {
                Log.Warning("DataTableDictionary Exception: {0}.", e.Message);
                dict.Clear();
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        ///    Gets the value stored for the key.
        /// </summary>
        /// <returns>The value stored in the dictionary for the key.</returns>
        public Tval this[Tkey key] 
        {
            get 
            { 
                lock (dict)
                {
                    // Throws KeyNotFoundException for an absent key; use TryGetValue when the key
                    // may be missing.
                    return dict[key];
                }
            }
        }

        /// <summary>
        ///     Test whether the internal dictionary contains a value matching the key given.
        /// </summary>
        /// <returns>True if the key is contained within.</returns>
        public bool ContainsKey(Tkey key)
        {
            lock (dict)
            {
                return dict.ContainsKey(key);
            }
        }

        /// <summary>
        ///     Create a local copy of the internal dictionary.  If someone messes with it or a reload
        ///     happens, you will still have a copy of the values. (But they might be old.)
        /// </summary>
        /// <returns>A COPY of the dictionary.  I will not lock this object.</returns>
        public Dictionary<Tkey, Tval> GetDictionary()
        {

            lock (dict)
            {
                return new Dictionary<Tkey,Tval>(dict);
            }
        }

        /// <summary>
        ///     Create a list of the keys.  This creates a copy, so the value type is irrelevant.
        /// </summary>
        /// <returns>A list of the keys.</returns>
        public List<Tkey> GetKeys()
        {
            lock (dict)
            {
                return new List<Tkey>(dict.Keys);
            }
        }

        /// <summary>
        ///     Try simulated method for safer list accesses
        /// </summary>
        /// <param name="key">The key for the value.</param>
        /// <param name="value">The value if it exists.</param>
        /// <returns>True if the value has been obtained, false, otherwise. If this function returns
        /// false, LOOK OUT! 'value' may be non-null.
        /// </returns>
        public bool TryGetValue(Tkey key, out Tval value)
        {
            lock (dict)
            {
                return dict.TryGetValue(key, out value);
            }
        }

        /// <returns>
        ///     Return the number of entries in the dictionary.
        /// </returns>
        public override int Count()
        {
            lock (dict)
            {
                return dict.Count;
            }
        }

        /// <summary>
        /// Clears and refills the table under one lock, then fires the reload callback outside the
        /// lock so the callback can read the table without deadlocking.
        /// </summary>
        private void LoadData(Stream fs)
        {
            int lineNo;
            List<Entry> inputList;

            lock (dict)
            {
                lineNo = 0;

                try
                {
                    dict.Clear();

                    inputList = Deserialize(fs);

                    foreach (Entry t in inputList)
                    {
                        // Duplicate keys keep the first occurrence; later ones are logged with
                        // their zero-based position and skipped.
                        if (dict.ContainsKey(t.Key) == true)
                        {
                            Log.Error("dict already contains key {0} for input number {1} so SKIPPING", t.Key, lineNo);
                        }
                        else
                        {
                            dict.Add(t.Key, t.Value);
                        }
                        lineNo++;
                    }
                    Log.Info(String.Format("A new data table dictionary has been loaded for {0}.", fullPathname));
                }
                catch (Exception)
                {
                    dict.Clear();
                    Log.Warning(String.Format("Failed to load data table dictionary for {0}. Entries loaded = {1}", fullPathname, lineNo));
                }
            }

            // The callback runs even after a failed load, when the table is empty.
            if (callbackDelegate != null)
            {
                callbackDelegate(this);
            }
        }

        private static List<Entry> Deserialize(Stream stream)
        {
            // Re-position the stream back
            stream.Position = 0;

            var xs = new XmlSerializer(typeof(List<Entry>));

            var readerSettings = new XmlReaderSettings();
            // DTDs are refused and no external resources are resolved while reading the data file.
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;

            // Desirialize object
            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
            {
                return (List<Entry>)xs.Deserialize(reader);
            }
        }

        /// <summary>
        /// One XML record; XmlSerializer fills the public Key and Value fields.
        /// </summary>
        public class Entry
        {
            public Tkey Key = default(Tkey);
            public Tval Value = default(Tval);
        }
    }
}
