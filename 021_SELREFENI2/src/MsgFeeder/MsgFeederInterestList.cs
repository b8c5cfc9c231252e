/*
 * Holds one interest-list XML document, loaded once, and answers three lookups against it: an ICAO
 * code for a location key, an alert id for a BEHdr message node, and a storm id for a tropical
 * advisory node. Each lookup returns an empty string when the list is not loaded or nothing
 * matches, so empty means not of interest. Load must run before any lookup. For watch alerts,
 * GetAlertId also reads and rewrites WatchEvents.xml under the configured root, and uses it to
 * tell a first sighting of a watch from a repeat or a late arrival.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgFeeder {
    /// <summary>
    /// Static, so the loaded document is shared by every caller in the process for its whole
    /// lifetime.
    /// </summary>
    public static class MsgFeederInterestList {
        /// <summary>
        /// Null until Load runs; each lookup checks it first and returns an empty string while it
        /// is null.
        /// </summary>
        private static XmlDocument docInterestList;
        /// <summary>
        /// Only the first call reads a file; later calls return at once even when given a different
        /// path, so the list cannot be reloaded through this method.
        /// </summary>
        public static void Load( string path ) {
            if ( docInterestList != null )
                return;

            // The field is set before the file is read, so if reading throws, the field already
            // holds an empty document: later Load calls return early and lookups find no nodes
            // instead of logging the not-loaded error.
            docInterestList = new XmlDocument();
            docInterestList.PreserveWhitespace = false;
            docInterestList.Load( path );
        }

        /// <summary>
        /// Returns the icao attribute of the first map element, in document order, whose dicastid,
        /// teccid or airportid equals locKey; returns an empty string when no map matches.
        /// </summary>
        public static string GetICAO( string locKey ) {
            if ( docInterestList == null ) {
                Log.Error( "Interest List was not loaded... cannot get ICAO code" );
                return "";
            }

            string icao = "";
            // key matching, not just attribute matching
            // Ex: dicastid="5137",teccid="100859",airportid"PDK"
            XmlNode node = docInterestList.SelectSingleNode( string.Format( "mapping/map[@dicastid='{0}' or @teccid='{0}' or @airportid='{0}']", locKey ) );
            if ( node != null ) {
                icao = node.Attributes[ "icao" ].Value;
            }
            return icao;
        }

        /// <summary>
        /// Builds an id only when an alert element matches the message's ePhenom and eSgnfcnc and
        /// its eOfficeId, eActionCd and bPIL filters all admit the message; otherwise returns an
        /// empty string.
        /// </summary>
        public static string GetAlertId( XmlNode i2mNode ) {
            if ( docInterestList == null ) {
                Log.Error( "Interest List was not loaded... cannot get the alert id" );
                return "";
            }

            string alertId = "";
            // Every one of these paths must exist in the message node, because InnerText is read
            // from each result directly.
            string ePhenom = i2mNode.SelectSingleNode( "BEHdr/bEvent/ePhenom" ).InnerText;
            string eSgnfcnc = i2mNode.SelectSingleNode( "BEHdr/bEvent/eSgnfcnc" ).InnerText;
            string eETN = i2mNode.SelectSingleNode( "BEHdr/bEvent/eETN" ).InnerText;
            string eOfficeId = i2mNode.SelectSingleNode( "BEHdr/bEvent/eOfficeId" ).InnerText;
            string eActionCd = i2mNode.SelectSingleNode( "BEHdr/bEvent/eActionCd" ).InnerText;
            string bLocCd = i2mNode.SelectSingleNode( "BEHdr/bLocations/bLocCd" ).InnerText;
            string bStCd = i2mNode.SelectSingleNode( "BEHdr/bLocations/bStCd" ).InnerText;
            string procTm = i2mNode.SelectSingleNode( "BEHdr/procTm" ).InnerText;
            string bPIL = i2mNode.SelectSingleNode( "BEHdr/bPIL" ).InnerText;

            // Only the first alert element in document order with this ePhenom and eSgnfcnc pair
            // is considered.
            XmlNode alertNode = docInterestList.SelectSingleNode( string.Format( "mapping/alert[@ePhenom='{0}' and @eSgnfcnc='{1}']", ePhenom, eSgnfcnc ) );
            if ( alertNode != null ) {
                // Each filter passes when the attribute is empty, equals all in any case, or lists
                // the value among comma-separated entries; entries are compared exactly without
                // trimming, so "A, B" admits A but not B.
                if ( string.IsNullOrEmpty( alertNode.Attributes[ "eOfficeId" ].Value ) ||
                     alertNode.Attributes[ "eOfficeId" ].Value.ToLower() == "all" ||
                     alertNode.Attributes[ "eOfficeId" ].Value.Split( ',' ).Contains( eOfficeId ) )
                {
                    if ( string.IsNullOrEmpty( alertNode.Attributes[ "eActionCd" ].Value ) ||
                         alertNode.Attributes[ "eActionCd" ].Value.ToLower() == "all" ||
                         alertNode.Attributes[ "eActionCd" ].Value.Split( ',' ).Contains( eActionCd ) ) 
                    {
                        if ( string.IsNullOrEmpty( alertNode.Attributes[ "bPIL" ].Value ) ||
                             alertNode.Attributes[ "bPIL" ].Value.ToLower() == "all" ||
                             alertNode.Attributes[ "bPIL" ].Value.Split( ',' ).Contains( bPIL ) )
                        {
                            // X.mat download alert update will assume each eOfficeId creates a unique alert.
                            alertId = ePhenom + "_" + eSgnfcnc + "_" + eETN + "_" + eOfficeId;
                            // Significance A takes the watch path. Otherwise the id keeps the
                            // office, e.g. AB, W, 12 and OFC give AB_W_12_OFC.
                            if ( eSgnfcnc == "A" ) {
                                // Captured once so the Time attribute of a new event records when
                                // this call began.
                                DateTime now = DateTime.Now;
                                // Stays true unless a stored event of the same watch shares this
                                // location, or is more than one batch interval older than this
                                // message.
                                bool newWatch = true;
                                // Without the office, e.g. AB_A_12, so one watch reported by
                                // several offices maps to one id.
                                alertId = ePhenom + "_" + eSgnfcnc + "_" + eETN;

                                // keep watch events file updated
                                string path = Path.Combine( Config.RootPath, @"Config\WatchEvents.xml" );
                                // The file is read fresh on every watch message; when it does not
                                // exist, an empty Watch root is made in memory and written only if
                                // a new event is added.
                                XmlDocument docWatch = new XmlDocument();
                                if ( File.Exists( path ) ) {
                                    docWatch.Load( path );
                                }
                                else {
                                    XmlNode rootWatch = docWatch.CreateElement( "Watch" );
                                    docWatch.AppendChild( rootWatch );
                                }
                                
                                // selectNodes returns an empty object if there is no such node
                                if ( docWatch.SelectNodes( "Watch/Event" ) != null ) {  // should use while loop, but prefer not to change the loop
                                    XmlNodeList nodes = docWatch.SelectNodes( "Watch/Event" );
                                    // The list is copied first so that removing nodes inside the
                                    // loop does not disturb the enumeration.
                                    foreach ( XmlNode node in nodes.Cast<XmlNode>().ToList() ) {
                                        // Events whose stored procTm is over 26 hours before the
                                        // local clock are removed from the in-memory document;
                                        // that pruning reaches the file only when a new event is
                                        // saved below.
                                        if ( DateTime.ParseExact( node.Attributes[ "procTm" ].Value, "yyyyMMddHHmmss", null ) < DateTime.Now.AddHours( -26.0 ) ) {
                                            // remove the previous updates
                                            node.ParentNode.RemoveChild( node );
                                        }
                                        else if ( ePhenom == node.Attributes[ "ePhenom" ].Value && eSgnfcnc == node.Attributes[ "eSgnfcnc" ].Value && eETN == node.Attributes[ "eETN" ].Value ) {
                                            // The BERecord DataType element supplies the tolerance
                                            // used in the late-arrival check below.
                                            XmlNode dataType = Config.MsgFeederNode.SelectSingleNode( "DataType[.='BERecord']" );
                                            int batchIntervalSeconds = Convert.ToInt32( dataType.Attributes[ "batchIntervalSeconds" ].Value );
                                            // Same watch at the same location: the event is not
                                            // added again, and the id survives only when procTm is
                                            // identical, so a re-sent copy of the same message
                                            // keeps its id while a later update returns empty.
                                            if ( bLocCd == node.Attributes[ "bLocCd" ].Value ) {
                                                // update
                                                newWatch = false;
                                                if ( DateTime.ParseExact( procTm, "yyyyMMddHHmmss", null ) != DateTime.ParseExact( node.Attributes[ "procTm" ].Value, "yyyyMMddHHmmss", null ) ) {
                                                    alertId = "";
                                                }
                                            }
                                            // Checked for every stored event of the same watch,
                                            // whatever its location. With a 180-second interval, a
                                            // stored 18:00:00 and an incoming 18:04:00, the
                                            // incoming time is past 18:03:00, so the id is cleared
                                            // and nothing is recorded; once cleared, no later
                                            // event restores it.
                                            if ( DateTime.ParseExact( procTm, "yyyyMMddHHmmss", null ) > DateTime.ParseExact( node.Attributes[ "procTm" ].Value, "yyyyMMddHHmmss", null ).AddSeconds( batchIntervalSeconds ) ) {
                                                // due to interest list icao file search, procTm should now be more than batchIntervalSeconds. Ex, the I2M generation is hanged more than 3 minutes.
                                                alertId = "";
                                                newWatch = false;
                                            }
                                        }
                                    }
                                }

                                // Reached with newWatch still true when no stored event shared the
                                // watch and location and none was more than one interval older;
                                // the id built above is returned unchanged.
                                if ( newWatch ) {
                                    // append new watch event info
                                    // the XmlDocument timezone Kind info should be unspecified, because the root.InnerXml will cause the original element timezone setting is lost
                                    XmlDocument doc = new XmlDocument();
                                    // A new document is built and docWatch's remaining events are
                                    // copied under its Watch root as markup, so events already
                                    // pruned by the 26-hour check are not carried over.
                                    XmlElement root = doc.CreateElement( "Watch" );
                                    doc.AppendChild( root ); 

                                    // append existed Event lists(including outdated)
                                    root.InnerXml = docWatch.DocumentElement.InnerXml;

                                    // add a new Event
                                    // http://msdn.microsoft.com/en-us/library/f7fyw0az%28v=VS.100%29.aspx
                                    // http://msdn.microsoft.com/en-us/library/system.xml.xmldocument.createattribute.aspx
                                    // The XmlDocument has the nodeChanged event set. The event is fired every time the node is changed. If attributes are appended to a node before the node is appended by doc.AppendChild, the parsing of the attributes will result in accessing a null variable in owner document. The link here describes the problem http://stackoverflow.com/questions/2810176/problem-creating-a-document-with-the-xmldocument.
                                    // The nodeInserting event suggested by the blog writer will remove the attributes
                                    XmlNode node = doc.CreateElement( "Event" );
                                    // The procTm, bLocCd, ePhenom, eSgnfcnc and eETN values stored
                                    // here are the ones the loop above compares against on later
                                    // calls.
                                    XmlAttribute attribute = doc.CreateAttribute( "Time" );
                                    attribute.Value = now.ToString( "yyyyMMddHHmmss" );
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "procTm" );
                                    attribute.Value = procTm;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "bLocCd" );
                                    attribute.Value = bLocCd;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "bStCd" );
                                    attribute.Value = bStCd;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "ePhenom" );
                                    attribute.Value = ePhenom;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "eSgnfcnc" );
                                    attribute.Value = eSgnfcnc;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "eETN" );
                                    attribute.Value = eETN;
                                    node.Attributes.Append( attribute );
                                    attribute = doc.CreateAttribute( "eOfficeId" ); // added for X.mat download
                                    attribute.Value = eOfficeId;
                                    node.Attributes.Append( attribute );
                                    root.AppendChild( node );

                                    // Overwrites the whole file with the copied events plus the
                                    // new one.
                                    doc.Save( path );
                                }
                            }
                        }
                    }
                }
            }

            // Empty when any filter failed, when a known watch at the same location came with a
            // changed procTm, or when the message arrived late.
            return alertId;
        }

        /// <summary>
        /// Returns the advisory's storm_id when the tropical element admits its basin and pil,
        /// using the same empty, all or comma-list rule as the alert filters; otherwise empty.
        /// </summary>
        public static string GetTropicalId( XmlNode i2mNode ) {
            if ( docInterestList == null ) {
                Log.Error( "Interest List was not loaded... cannot get the tropical id" );
                return "";
            }

            string tropId = "";
            // storm_id, basin and pil must be child elements of the given advisory node.
            string storm_id = i2mNode.SelectSingleNode( "storm_id" ).InnerText;
            string basin = i2mNode.SelectSingleNode( "basin" ).InnerText;
            string pil = i2mNode.SelectSingleNode( "pil" ).InnerText;
            
            // Only the first element with this name is consulted; if none exists, every advisory
            // is rejected.
            XmlNode tropNode = docInterestList.SelectSingleNode( string.Format( "mapping/tropical[@name='Tropical Advisory']" ) );
            if ( tropNode != null ) {
                if ( string.IsNullOrEmpty( tropNode.Attributes[ "basin" ].Value ) ||
                     tropNode.Attributes[ "basin" ].Value.ToLower() == "all" ||
                     tropNode.Attributes[ "basin" ].Value.Split( ',' ).Contains( basin ) )
                {
                    if ( string.IsNullOrEmpty( tropNode.Attributes[ "pil" ].Value ) ||
                         tropNode.Attributes[ "pil" ].Value.ToLower() == "all" ||
                         tropNode.Attributes[ "pil" ].Value.Split( ',' ).Contains( pil ) )
                    {
                        tropId = storm_id;
                    }
                }
            }
            return tropId;
        }
    }
}
