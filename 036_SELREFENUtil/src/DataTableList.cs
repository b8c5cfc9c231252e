/*
 * Loads a list of values of type T from an XML file and serves it to many threads. The constructor
 * and ReLoad both open the stream through the inherited CreateDataStream and pass it to LoadData,
 * which clears and refills the list under a lock. Readers take the same lock, so they never see a
 * half-built list. Load errors are logged and never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util
{
    public class DataTableList<T> : DataTable
    {
        public DataTableList(String path)
            : this(path, null)
        {
        }

        public DataTableList(String path, String uri)
            : base()
        {
            // The uri is optional; it is resolved through Toolbox.GetFilePath only when given, and
            // hasXsl records whether it was.
            this.hasXsl = false;
            if (uri != null)
            {
                this.uriPath = Toolbox.GetFilePath(uri);
                this.hasXsl = true;
            }

            this.fullPathname = Util.Toolbox.GetFilePath(path);

            Stream s = null;

            try
            {
                s = this.CreateDataStream();
                this.LoadData(s);
            }
            catch (Exception ex)
            {
                // A failure here still leaves a usable object, just with an empty list.
                Log.Debug(ex);
                Log.Error("DataTableList Exception: {0}.", ex.Message);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
        }

        public override void ReLoad()
        {
            Stream s = null;

            try
            {
                s = this.CreateDataStream();
                this.LoadData(s);
            }
            catch (Exception ex)
            {
                Log.Debug(ex);
                Log.Warning("DataTableList Exception: {0}.", ex.Message);
                // Most load errors are caught inside LoadData, so this mainly covers failures
                // opening the stream; either way a failed reload leaves the list empty rather than
                // keeping the old entries.
                this.listOfEntries.Clear();
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock(this.listOfEntries) {
                    return listOfEntries[index];
                }
            }
        }

        public bool Contains(T value)
        {
            lock (this.listOfEntries)
            {
                return listOfEntries.Contains(value);
            }
        }

        public List<T> GetList()
        {
            lock (this.listOfEntries)
            {
                // Returns a copy taken under the lock, so callers can iterate it while a reload
                // runs.
                return new List<T>(this.listOfEntries);
            }
        }

        public override int Count()
        {
            lock (this.listOfEntries)
            {
                return listOfEntries.Count;
            }
        }

        private List<T> listOfEntries = new List<T>();
        /// <summary>
        /// Matches the XML shape: each list element holds one Value, and only the values are kept.
        /// </summary>
        public class Entry
        {
            public T Value = default(T);
        }

        private static List<Entry> Deserialize(Stream stream)
        {
            // Rewinds to the start, so the stream must be seekable.
            stream.Position = 0;
            XmlSerializer xs = new XmlSerializer(typeof(List<Entry>));
            XmlReaderSettings settings = new XmlReaderSettings();
            // A document containing a DTD fails to parse, and with no resolver no external
            // resources are fetched.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                return (List<Entry>)xs.Deserialize(reader);
            }
        }        

        private void LoadData(Stream s)
        {
            List<Entry> entries;
            lock (this.listOfEntries)
            {
                try
                {
                    this.listOfEntries.Clear();
                    entries = DataTableList<T>.Deserialize(s);

                    foreach (Entry entry in entries)
                    {
                        this.listOfEntries.Add(entry.Value);
                    }
                    Log.Info(String.Format("A new data table list has been loaded for {0}.", this.fullPathname));
                }
                catch (Exception ex)
                {
                    Log.Debug(ex);
                    this.listOfEntries.Clear();
                    Log.Warning(String.Format("Failed to load data table list for {0}.", this.fullPathname));
                }                
            }
        }
    }
}
