using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgFeeder {
    // Note: .NET use the Atom 10 format
    // the Wikipedia article on Atom 1.0 applies
    // http://en.wikipedia.org/wiki/Atom_(standard)

    // Atom tutorial http://www.webreference.com/authoring/languages/xml/atom/

    // Designed per RFC 4287 of The Atom Syndication Format (RFC 4287)
    // http://tools.ietf.org/html/rfc4287

    public class SELREFENSyndicationFeed
    {
        public string feedDir { get; set; }
        public string feedType { get; set; }

        /// <summary>
        /// add feed items
        /// </summary>
        /// <param name="atomFeed"></param>
        /// <param name="selrefenStarserv"></param>
        /// <param name="items"></param>
        /// <param name="dir"></param>
        /// <returns>the number of added items</returns>
        private int addFeedItems( SyndicationFeed atomFeed, SyndicationPerson selrefenStarserv, List<SyndicationItem> items, DirectoryInfo dir )
        {
            int items_count = items.Count;
            // Oldest files first, so later files merge into items created by earlier ones and
            // LastUpdatedTime ends at the newest write.
            foreach ( FileInfo file in dir.GetFiles().OrderBy( f => f.LastWriteTime ) ) {
                // set the last access time in order to see it is handled by this msgfeeder
                file.LastAccessTime = DateTime.Now;

                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.Load( file.FullName );
                XmlElement root = doc.DocumentElement;

                // select its child nodes
                XmlNodeList documents = root.SelectNodes( "*" );
                Log.Info( "SELREFENSyndicationFeed - Serving message: " + file.FullName );

                foreach ( XmlNode selrefenNode in documents ) {
                    // In the InterestList, the icao code matches to airport location key, which is specified in XXX.attribute.Value.
                    string id = null;
                    // Every record must carry a locationKey attribute; a record without it throws,
                    // and GetAtomFeed catches that and returns an empty feed.
                    string locKey = selrefenNode.Attributes[ "locationKey" ].Value;
                    if ( feedType == "BERecord" || feedType == "BEUrgent" ) {  // alert feed 
                        id = MsgFeederInterestList.GetAlertId( selrefenNode );
                    }
                    else if ( feedType == "TropicalAdvisory" ) {
                        XmlNodeList adv_list = selrefenNode.SelectNodes( "advisoryinfo/advisoryinfo" );
                        foreach ( XmlNode adv in adv_list ) {
                            id = MsgFeederInterestList.GetTropicalId( adv );
                            if ( !string.IsNullOrEmpty( id ) ) {
                                // find it!
                                break;
                            }
                        }
                    }
                    else {
                        id = MsgFeederInterestList.GetICAO( locKey );
                    }

                    // A record with no id in the interest list is skipped, so the list acts as the
                    // filter for every feed type.
                    if ( !string.IsNullOrEmpty( id ) ) {
                        SyndicationItem si = new SyndicationItem();
                        bool isNewItem = true;

                        // Item ids are the feed id plus the matched id. For watches the id leaves
                        // out the office, so every office's message for one event lands on one
                        // item.
                        si.Id = atomFeed.Id + id;
                        si.Title = SyndicationContent.CreatePlaintextContent( feedType + ": " + id );
                        si.Summary = SyndicationContent.CreatePlaintextContent( locKey );
                        si.Authors.Add( selrefenStarserv );

                        si.PublishDate = new DateTimeOffset( DateTime.Today );
                        si.LastUpdatedTime = file.LastWriteTime;
                        si.Content = new TextSyndicationContent( selrefenNode.OuterXml, TextSyndicationContentKind.XHtml );

                        // handle alert content, which only contains a subset of data to the previous alert; aggregate the content as an accumulated list
                        if ( selrefenNode.SelectSingleNode( "BEHdr/bEvent/eSgnfcnc" ) != null && selrefenNode.SelectSingleNode( "BEHdr/bEvent/eSgnfcnc" ).InnerText == "A" ) {
                            XmlDocument union_doc = new XmlDocument();
                            XmlElement data_root = union_doc.CreateElement( "Data" );
                            // Copies the record under a throwaway Data root and drops its first
                            // location code before publishing, so only state-level location data
                            // stays in the watch content.
                            data_root.InnerXml = selrefenNode.OuterXml;
                            XmlNode loc_node = data_root.SelectSingleNode( "BERecord/BEHdr/bLocations/bLocCd" );
                            // as there can be childNodes linked to the loc_node, removeChild to avoid "InvalidOperationException: 'XmlAttributeCollection' is read-only" exception since msgfeeder processes files simultaneously
                            loc_node.ParentNode.RemoveChild( loc_node );
                            si.Content = new TextSyndicationContent( data_root.InnerXml, TextSyndicationContentKind.XHtml );
                        }

                        if ( feedType == "BERecord" || feedType == "BEUrgent" ) {   // alert feed
                            // Note: Unsaved Content Issue - http://social.msdn.microsoft.com/Forums/en/wcf/thread/e90520de-9b9e-45a2-93c1-76e2c7405104
                            // To make modified items saved in the .NET SyndicationItem list? => Make the processing code more efficently through updating the parent node here.
                            foreach ( SyndicationItem item in items ) {
                                // Exact match on the item id.
                                if ( item.Id == si.Id ) {
                                    bool isUnique = true;
                                    item.LastUpdatedTime = file.LastWriteTime;
                                    XmlDocument doc_tmp = new XmlDocument();
                                    TextSyndicationContent tc = ( TextSyndicationContent )item.Content;
                                    doc_tmp.InnerXml = tc.Text;

                                    XmlNode parent = doc_tmp.SelectSingleNode( "BERecord/BEHdr" );
                                    XmlNode parentChild = doc_tmp.SelectSingleNode( "BERecord/BEHdr/bLocations[last()]" );
                                    XmlNode bEventNode = doc_tmp.SelectSingleNode( "BERecord/BEHdr/bEvent/eSgnfcnc" );
                                    XmlNode child = doc_tmp.CreateElement( "bLocations" );
                                    child.InnerXml = selrefenNode.SelectSingleNode( "BEHdr/bLocations" ).InnerXml;
                                    // The significance is read from the stored item, not from the
                                    // incoming record. For watches a location whose state is
                                    // already listed is not added again.
                                    if ( bEventNode.InnerText == "A" ) {
                                        XmlNode child_bLocCd = child.SelectSingleNode( "bLocCd" );
                                        child.RemoveChild( child_bLocCd );

                                        // if one of the state is alerted, ignore the duplicate; otherwise add
                                        XmlNodeList states = doc_tmp.SelectNodes( "BERecord/BEHdr/bLocations/bStCd" );
                                        foreach ( XmlNode state in states ) {
                                            if ( state.InnerText == child.SelectSingleNode( "bStCd" ).InnerText ) {
                                                isUnique = false;
                                                break;
                                            }
                                        }
                                    }

                                    // Location blocks are kept sorted by state code, then by the
                                    // bLoc attribute of the location code, using ordinal
                                    // comparison. For example, a new block for state "KS" goes
                                    // before an existing "MO" block.
                                    if ( isUnique ) {
                                        // insert the child in an ascent bStCd|bLocCd order (the bStCd is next node, but bLocCd is a subnode);
                                        // alert implementation in ExtWatchServ expects the bStCd|bLocCd order;
                                        bool isInserted = false;
                                        XmlNodeList childern = doc_tmp.SelectNodes( "BERecord/BEHdr/bLocations" );
                                        foreach ( XmlNode c in childern ) {
                                            if ( string.CompareOrdinal( child.SelectSingleNode( "bStCd" ).InnerText, c.SelectSingleNode( "bStCd" ).InnerText ) < 0 ) { //bStCd
                                                parent.InsertBefore( child, c );
                                                isInserted = true;
                                                break;
                                            }
                                            else if ( string.CompareOrdinal( child.SelectSingleNode( "bStCd" ).InnerText, c.SelectSingleNode( "bStCd" ).InnerText ) == 0 &&
                                                 string.CompareOrdinal( child.SelectSingleNode( "bLocCd" ).Attributes[ "bLoc" ].Value, c.SelectSingleNode( "bLocCd" ).Attributes[ "bLoc" ].Value ) <= 0 )
                                            { //bLocCd
                                                parent.InsertBefore( child, c );
                                                isInserted = true;
                                                break;
                                            }
                                        }
                                        // Larger than every existing block, so it goes after the
                                        // last one.
                                        if ( !isInserted )
                                            parent.InsertAfter( child, parentChild );

                                        item.Content = new TextSyndicationContent( doc_tmp.OuterXml, TextSyndicationContentKind.XHtml );
                                    }
                                    // A matched id updates the existing item, so the new
                                    // SyndicationItem is thrown away, even when the location was a
                                    // duplicate.
                                    isNewItem = false;
                                }
                            }
                        }

                        if ( feedType == "TropicalAdvisory" ) {   // tropical advisory feed
                            XmlDocument trop_doc = new XmlDocument();
                            XmlNode trop_node = trop_doc.CreateElement( "TropicalNode" );
                            trop_node.InnerXml = selrefenNode.OuterXml;

                            // remove unused advisoryinfo for TWT availability, because only PIL: TCP|TCM are accepted
                            // <tropicalAdv pil="TWT" storm_id="NONAMED" storm_name="" submitter="US" basin="ATLN">
                            // <advisory pil="TCP" product_id="WTNT44" TimeStamp="20110825.180116">
                            XmlNodeList trop_adv_list = trop_node.SelectNodes( "TropicalAdvisory/advisoryinfo/advisoryinfo" );
                            // Only advisories the interest list accepts stay in the content. The
                            // id itself was taken from the first accepted advisory.
                            foreach ( XmlNode trop_adv in trop_adv_list ) {
                                string adv_id = MsgFeederInterestList.GetTropicalId( trop_adv );
                                if ( string.IsNullOrEmpty( adv_id ) ) {
                                    trop_adv.ParentNode.RemoveChild( trop_adv );
                                    Log.Debug( "Removed the unused advisoryinfo: " + id + ", pil: " + trop_adv.SelectSingleNode( "pil" ).InnerText );
                                }
                            }

                            si.Content = new TextSyndicationContent( trop_node.InnerXml, TextSyndicationContentKind.XHtml );
                        }

                        if ( isNewItem ) {
                            items.Add( si );
                            Log.Debug("SELREFENSyndicationFeed - Processing message: " + file.FullName + ", adding item... id: " + si.Id + ", summary: " + si.Summary.Text + ", updated: " + si.LastUpdatedTime.ToUniversalTime().ToString());
                        }
                    }
                }
            }
            return items.Count - items_count;
        }

        /// <summary>
        /// Builds the Atom feed for one type. On any exception it logs the error and returns a
        /// feed with no entries instead of throwing.
        /// </summary>
        public Atom10FeedFormatter GetAtomFeed() {
            Atom10FeedFormatter atomFeed = new Atom10FeedFormatter( new SyndicationFeed( feedType, "", null ) );

            try {
                DirectoryInfo dir = new DirectoryInfo( feedDir );
                FileInfo[] files = dir.GetFiles();
                FileInfo file = null;   // for atom feed meta info to indicate the content changed
                if ( files.Count() > 0 )
                    file = files.OrderByDescending( f => f.LastWriteTime ).First();

                SyndicationFeed feed = new SyndicationFeed();
                feed.Id = feedType;
                feed.Title = new TextSyndicationContent( feedType );
                SyndicationPerson authorSELREFEN = new SyndicationPerson( "", "I2STV MsgFeeder", "" );
                feed.Authors.Add( authorSELREFEN );
                feed.Links.Add( new SyndicationLink( new Uri( string.Format( "http://localhost:8000/MsgFeederWCFService/GetFeed?feedType={0}", feedType ) ) ) );
                // With an empty directory the update time is pushed back 26 hours, matching the
                // age limit used for watch events.
                feed.LastUpdatedTime = file == null ? DateTime.Now.AddHours( -26 ) : file.LastWriteTime;

                List<SyndicationItem> items = new List<SyndicationItem>();
                addFeedItems( feed, authorSELREFEN, items, dir );

                // Note: BEUrgent will include BERecord, so specify the separate parent_dir
                if ( feedType == "BEUrgent" ) {
                    // feedDir ends in a backslash, so appending ".." climbs to the parent folder,
                    // where BERecord sits beside BEUrgent.
                    string parent_dir = dir.FullName + "..\\BERecord";
                    DirectoryInfo parent_info = new DirectoryInfo( parent_dir );
                    if ( parent_info.Exists ) {
                        int count = addFeedItems( feed, authorSELREFEN, items, parent_info );
                        if ( count > 0 ) {
                            FileInfo parent_file = null;   // for atom feed meta info to indicate the content changed
                            FileInfo[] parent_files = parent_info.GetFiles();
                            if ( parent_files.Count() > 0 )
                                parent_file = parent_files.OrderByDescending( f => f.LastWriteTime ).First();
                            if ( parent_file != null ) {
                                // The feed time only moves forward, and only when the BERecord
                                // folder actually added items.
                                if ( parent_file.LastWriteTime > feed.LastUpdatedTime )	// sync the parent update time
                                    feed.LastUpdatedTime = parent_file.LastWriteTime;
                            }
                        }
                    }
                }

				feed.Items = items;
                atomFeed = new Atom10FeedFormatter( feed );
            }
            catch ( Exception ex ) {
                Log.Error( "SELREFENSyndicationFeed - Syndication Exception: {0}", ex.Message );
            }

            return atomFeed;
        }
    }
}
