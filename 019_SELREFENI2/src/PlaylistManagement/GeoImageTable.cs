using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using SELREFEN.SE.Util ;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

using SELREFEN.I2.Util;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// Utility class for both DayPart.cs and CMR.cs which provide access to 
    /// cached Dayparts and CMRDefs.
    /// .</summary>
    public class GeoImageTable<T> where T : IGeoImageDef
    {
        /// <summary>
        /// A cache of configured GeoImageDefs, locked via file path
        /// </summary>
        private FileObjectCache<List<T>> geoCache;
        private string filePath;
        private string xsdPath;

        /// <summary>
        /// C-tor sets the file and schema paths then
        /// creates a cache keyed off these file path with the
        /// corresponding loader.
        /// .</summary>
        /// <param name="tableName"> Device table file name
        /// .	
        /// </param>
        /// <param name="schemaName"> Device table validation schema
        /// .	
        /// </param>
        public GeoImageTable(string tableName, string schemaName) 
        {
            // The table path is fixed at construction, and every lookup uses this single cache
            // key.
            filePath = Path.Combine(Config.ManagedConfigRoot, tableName);
            xsdPath = Path.Combine(Config.XmlSchemaRoot, schemaName);

            // Create the cache
            geoCache = new FileObjectCache<List<T>>
                (delegate(string path) 
                 {
                    return Loader(path) ;
                 }, false);   
        }


        /// <summary>
        /// Mark cached file as need of update on next access.
        /// This triggers the loader on next access.
        /// .</summary>
        public void SetDirty()
        {
            // Marks the file stale, then does a dummy Find so that the reload happens now rather
            // than on the next real lookup.
            geoCache.SetDirty(filePath);

            // Touch the cache to update it
            Find("foo", "bar");
        }


        /// <summary>
        /// Find a GeoImage using key comprised of shortcode and area
        /// .</summary>
        /// <param name="type"> Shortcode
        /// .	
        /// </param>
        /// <param name="area"> The Area
        /// .	
        /// </param>
        /// <returns> GeoImage else null
        /// .	
        /// </returns>
        public T Find(string type, string area) 
        {
            // Linear scan that returns the first match in file order. default(T) is returned when
            // nothing matches.
            List<T> geoList = geoCache.Get(filePath);

            foreach (T geoImage in geoList)
            {
                if (geoImage.Type == type && geoImage.Area == area) 
                {
                    return geoImage;
                }
            }

            return default(T);
        }


        /// <summary>
        /// Find a GeoImage for a shortcode that contains the given lon/lat
        /// .</summary>
        /// <param name="type"> Shortcode
        /// .	
        /// </param>
        /// <param name="lon"> Longitude
        /// .	
        /// </param>
        /// <param name="lat"> Latitude
        /// .	
        /// </param>
        /// <returns> GeoImage else null
        /// .	
        /// </returns>
        public T Find(string type, float lon, float lat) 
        {
            List<T> geoList = geoCache.Get(filePath);
            foreach (T geoImage in geoList)
            {
                // Inclusive bounding-box test. A box crossing the antimeridian (lower-left
                // longitude greater than upper-right) never matches.
                if (geoImage.Type == type &&
                    (lon >= geoImage.LowerLeftLong && lon <= geoImage.UpperRightLong) &&
                    (lat >= geoImage.LowerLeftLat  && lat <= geoImage.UpperRightLat)) 
                {
                    return geoImage;
                }
            } 

            return default(T);
        }

 
        /// <returns> All entries in cache
        /// .	
        /// </returns>
        public IList<T> All 
        {
            get 
            {
                return geoCache.Get(filePath);
            }
        }


        /// <summary>
        /// Loader called to load the cache
        /// Each file element is converted into a GeoImageDef and 
        /// added to the global list that is paired with 
        /// .</summary>
        /// <param name="path"> file to load
        /// .	
        /// </param>
        private List<T> Loader(string path) 
        {
            List<T>geoImageList = new List<T>();

            // Load the xml into a loaded document if it exists
            if (File.Exists(path))
            {
                XmlDocument doc = null;

                // try to use the validating schema:
                try
                {
                    // A schema problem only logs a warning and falls through to an unvalidated
                    // load. Other errors abort.
                    doc = SETools.LoadXmlDocument(path, xsdPath) ;
                }
                catch (System.Xml.Schema.XmlSchemaException e)
                {
                    SELREFEN.Util.Logging.Log.Warning(
                        "GeoImageTable Loader: exception from XSD {0} about {1}: {2}", xsdPath, path, e.Message) ;
                }
                catch (Exception e)
                {
				    throw new Exception(string.Format("GeoImageTable Loader - Invalid xml file {0}: {1}",
								    path, e.Message), e);
                }
                
                // if the use of XSD failed, try without
                try
                {
                    if (doc == null)
                    {
                        doc = new XmlDocument() ;
                        // Unvalidated fallback, with external entity resolution disabled.
                        doc.XmlResolver = null ;
                        doc.Load(path) ;
                    }

                    // Create an Xml serializer to assign elements of
                    // the path into the user inherited generic type list
                    XmlSerializer deserializer = new XmlSerializer(typeof(T)) ;
                    XmlElement root = doc.DocumentElement ;

                    // Read in all the items
                    foreach (XmlNode node in root.ChildNodes)
                    {
                        XmlNodeReader nodeReader = new XmlNodeReader(node) ;
                        // Each child of the root must deserialize as T. One bad element fails the
                        // whole table.
                        object itemObject = deserializer.Deserialize(nodeReader) ;

                        // hack to fix the CMRDEF with default filenames under debug
                        CheckForCMRDefFileName(itemObject);
                        
                        geoImageList.Add((T)itemObject) ;
                    }
                }
                catch (XmlException e)
                {
				    throw new Exception(string.Format("GeoImageTable Loader: Invalid xml file {0} - {1}",
								    path, e.Message), e);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("GeoImageTable Loader: Unable to serialize xml file {0} - {1}",
							    path, e.Message), e);
                }
            }

            return geoImageList ;
        }

        /// <summary>
        /// provide a hack to find CMR files using the default name (.dat vs _c.dat) 
        /// if we are not running in debug. This is a temporary fix until it is made 
        /// geographic.
        /// </summary>
        /// <param name="geoImageDef"></param>
        private void CheckForCMRDefFileName(object geoImageDef)
        {
            // Keeps the configured file if it exists under MapsRoot, else switches to
            // DefaultFileName. If neither exists, an error is logged and FileName is left
            // unchanged.
            if (geoImageDef != null && geoImageDef is CMRDef)
            {
                CMRDef cmrDef = (CMRDef)geoImageDef;
                if (File.Exists(Path.Combine(Config.MapsRoot, cmrDef.FileName)))
                {
                    // It exists, we're done
                    return;
                }
                else if (File.Exists(Path.Combine(Config.MapsRoot, cmrDef.DefaultFileName)))
                {
                    // Log a warning then switch the fileName to the default one
                    Log.Warning("CMRDEF Loader: CMR file {0} not found, using default filename {1}",
                           cmrDef.FileName, cmrDef.DefaultFileName);

                    cmrDef.FileName = cmrDef.DefaultFileName;
                }
                else
                {
                    Log.Error("CMRDEF Loader Error: Unable to find CMR file {0} or {1}",
                                  cmrDef.FileName, cmrDef.DefaultFileName);
                }
            }
        }
    }
}
