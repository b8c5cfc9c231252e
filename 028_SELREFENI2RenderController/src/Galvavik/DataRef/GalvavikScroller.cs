/*
 * Drives a scroller or flipper plugin in a renderer scene from a list of data elements. Callers
 * fill the list with AddDataElement or empty it with ClearDataElementList, set GalvavikNodeId, and
 * may set Duration and the TTS audio; ExecuteLoadCommands and Update then both call LoadData.
 * LoadData creates one ControlAction node per sent element, wires each node to invoke
 * OnScrollEvent and optionally start a vocal clip, and builds one source string describing the
 * elements. It then sends the scroll time, the source and either a reinitialize or a
 * source-changed trigger to the plugin node. In single mode only one element is sent per load,
 * chosen by a rotating static counter.
 */
using System.Collections.Generic;
using System.Text;
using SELREFEN.Util.Logging;
using SELREFEN.I2.RenderController.Galvavik.DataRef;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{

    /// <summary>
    /// Cluster the actual scroller and flipper datareferences together under one umbrella
    /// </summary>
    public class GalvavikScroller : GalvavikDataReference
    {
        /// <summary>
        /// Immutable description of one scroller entry: the design and data object names, the data
        /// table and key it binds to, and an optional vocal clip key and duration.
        /// </summary>
        public class ScrollElement
        {
            private string design;
            private string dataObject;
            private string dataTable;
            private string key;
            private string vocalClip;
            private string vocalDuration;

            public ScrollElement( string design, string dataObject, string dataTable, string key, string vocalClip, string vocalDuration )
            {
                this.design = design;
                this.dataObject = dataObject;
                this.dataTable = dataTable;
                this.key = key;
                this.vocalClip = vocalClip;
                this.vocalDuration = vocalDuration;
            }

            /// <summary>
            /// A shallow copy is enough because every field is a string.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            public string Design { get { return design; } }
            public string DataObject { get { return dataObject; } }
            public string DataTable { get { return dataTable; } }
            public string Key { get { return key; } }
            public string VocalClip { get { return vocalClip; } }
            public string VocalDuration { get { return vocalDuration; } }

        }

        public enum ScrollerMode
        {
            Scroller,
            Flipper
        }

        /// <summary>
        /// Entries are kept in the order added, which sets both the order of the entries in the
        /// source string and the order in which ControlAction nodes are created.
        /// </summary>
        List<ScrollElement> elementList = new List<ScrollElement>();
        private string linkedObject;
        private bool isLinkedObject = false;
        private string ttsAudioDirector;
        private string ttsAudioPath;
        private GalvavikI2Audio ttsAudio;
        private long duration;
        private ScrollerMode mode;
        private bool single;
        private string galvavikNodeId;
        /// <summary>
        /// Because the counter is static, single-mode rotation is shared by all scroller instances
        /// rather than kept per scroller.
        /// </summary>
        private static int offset = 0;

        public GalvavikScroller(string name, string type, string key, string linkedObject, string ttsAudioDirector, string ttsAudioPath, bool single, GalvavikScene scene)
            : base(name, type, key, "")
        {
            if ( !string.IsNullOrEmpty( linkedObject ) )
            {
                this.linkedObject = linkedObject;
                isLinkedObject = true;
            }

            if ( !string.IsNullOrEmpty( ttsAudioDirector ) )
            {
                this.ttsAudioDirector = ttsAudioDirector;
            }

            if ( !string.IsNullOrEmpty( ttsAudioPath ) )
            {
                this.ttsAudioPath = ttsAudioPath;
            }

            // Flipper mode is chosen only when the base RefData is exactly "Flip"; any other
            // value, including empty, gives Scroller.
            if ( this.RefData == "Flip" )
                this.mode = ScrollerMode.Flipper;
            else
                this.mode = ScrollerMode.Scroller;

            this.single = single;
            this.Duration = 0;
            this.ParentScene = scene;
            // The scene path is copied here because LoadData prefixes its tree commands with
            // GalvavikScenePath.
            this.GalvavikScenePath = scene.GalvavikPath;
        }

        #region Copy Constructor
        public GalvavikScroller( GalvavikScroller v )
            : base( v )
        {
            // Each element is cloned into a new list, so a later ClearDataElementList or
            // AddDataElement on one copy leaves the other unchanged.
            elementList = new List<ScrollElement>();
            foreach ( var element in v.elementList )
            {
                elementList.Add( (ScrollElement)element.Clone() );
            }
            this.isLinkedObject = v.isLinkedObject;
            this.linkedObject = v.linkedObject;
            this.mode = v.mode;
            this.single = v.single;
            this.galvavikNodeId = v.galvavikNodeId;
            this.Duration = v.Duration;
        }
        #endregion

        #region Overrides
        public override object Clone()
        {
            return new GalvavikScroller( this );
        }


        public override void ExecuteLoadCommands()
        {
            // Initial loads always replace the source immediately.
            this.LoadData( true );
        }

        public override void Update( bool immediateReplace )
        {
            this.LoadData( immediateReplace );
        }

        #endregion Overrides

        public void AddDataElement( GalvavikDataReference dataReference )
        {
            // When a vocalClip0 key exists, its vocalClip0Length entry is read as well, so both
            // must be present; otherwise the element carries null vocal values and no clip is
            // triggered for it.
            string vocalClipKey = null;
            string vocalClipLength = null;
            if ( dataReference.DataTable.ContainsKey("vocalClip0") )
            {
                vocalClipKey = dataReference.DataTable["vocalClip0"];
                vocalClipLength = dataReference.DataTable["vocalClip0Length"];
            }
            // TemplateName fills both the design and the data object slots, and RefData is used as
            // the data table name.
            ScrollElement sde = new ScrollElement(dataReference.TemplateName, dataReference.TemplateName, dataReference.RefData, dataReference.Key,
                                                  vocalClipKey, vocalClipLength );
            elementList.Add( sde );
        }

        public void ClearDataElementList()
        {
            elementList.Clear();
        }

        private void LoadData( bool immediateReplace )
        {
            // Without the plugin node id the GEOM commands cannot be addressed, so the load is
            // abandoned after logging.
            if ( string.IsNullOrEmpty(GalvavikNodeId) )
            {
                Log.Error( string.Format( "No scroller galvavik node id found!! Cannot talk to Galvavik Scroller plugin in {0} at {1}!", GalvavikScenePath, RefContainer ) );
                return;
            }

            // Build Galvavik Command Strings
            // Build Command for designer use
            string cmdStr;
            string response;
            StringBuilder scrollerCmdStr = new StringBuilder();

            // index stays -1 unless single mode has elements, in which case it selects the next
            // element in turn: with three elements, offsets 0, 1, 2 and 3 select elements 0, 1, 2
            // and 0.
            int index = -1;
            if ( single && elementList.Count > 0 )
            {
                index = (offset++) % elementList.Count;
            }

            // Build data commands for each element.

            StringBuilder sb = new StringBuilder();
            if ( single )
            {
                // In single mode the log reports at most one item, which matches what is actually
                // sent.
                sb.AppendLine( string.Format( "Scroller: Count {0}", elementList.Count > 0 ? 1 : 0 ) );
            }
            else
            {
                sb.AppendLine( string.Format( "Scroller: Count {0}", elementList.Count ) );
            }


			string treeLeaf = RefContainer;
            for ( int i = 0; i < elementList.Count; i++ )
            {
                // An index below zero means every element is sent; otherwise only the rotated
                // element is sent.
                if ( index < 0 || i == index )
                {
                    var elem = elementList[i];

                    // Add a Control action that can fire invoke an loadhtmlscroller update function
                    cmdStr = string.Format( "{0}*TREE*{1} ADD BOTTOM", GalvavikScenePath, treeLeaf );
                    response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );
                    // The response names the node just created, so the SETs that follow address
                    // that node, and the next ADD BOTTOM is issued relative to it rather than to
                    // RefContainer.
                    treeLeaf = response;

                    // The node name and push field id come from the element key; for example, key
                    // 7 gives ControlAction_7 and PUSH_I2Scroller_7.
                    string fieldId = string.Format( "ControlAction_{0}", elem.Key );
					cmdStr = string.Format( "{0}*TREE*{1}*NAME SET {2}", GalvavikScenePath, treeLeaf, fieldId );
                    response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );

					cmdStr = string.Format( "{0}*TREE*{1}*FUNCTION SET BUILT_IN*FUNCTION*ControlAction", GalvavikScenePath, treeLeaf );
                    response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );

                    string pushId = string.Format( "PUSH_I2Scroller_{0}", elem.Key );
					cmdStr = string.Format( "{0}*TREE*{1}*FUNCTION*ControlAction*field_id SET {2}", GalvavikScenePath, treeLeaf, pushId );
                    response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );


                    StringBuilder sboa = new StringBuilder();
                    // The action is a semicolon-separated command list whose first command always
                    // invokes OnScrollEvent on the scroller container, not on the new node.
                    sboa.Append( string.Format( "{0}*TREE*{1}*FUNCTION*I2Scroller*OnScrollEvent INVOKE;", GalvavikScenePath, RefContainer ) );

                    if ( !string.IsNullOrEmpty( elem.VocalClip ) )
                    {
                        // This branch runs only for elements with a vocal clip, and it then needs
                        // TTSAudio and TTSAudioDirector to have been set; the $ prefix addresses
                        // the key named by TTSAudio.EndStopPoint.
                        sboa.Append( string.Format( "{0}*CLIPNAME SET {1};" + // set the vizpath and clipname
                                                  "{3}*STAGE*DIRECTOR*{4}*KEY*${5}*TIME SET {2};" + // time the insert point to the clip time
                                                  "{3}*STAGE*DIRECTOR*{4} SHOW 0.0;" + // show the clip
                                                  "{3}*STAGE*DIRECTOR*{4} CONTINUE;", // continue playing.
                                                  TTSAudio.ClipKeyFrame, elem.VocalClip, elem.VocalDuration, // vocal clip parameters
                                                  GalvavikScenePath, TTSAudioDirector, TTSAudio.EndStopPoint ) ); // keyframe params
                    }
					
					cmdStr = string.Format( "{0}*TREE*{1}*FUNCTION*ControlAction*action SET {2}", GalvavikScenePath, treeLeaf, sboa );
                    response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );





                    // Add data to the list of data for galvavik loadhtmlscroller's viewport tool to use.
                    if ( !single && i > 0 )
                    {
                        scrollerCmdStr.Append( " " );
                    }

                    // Each entry reads as (design (,onEnter, command)
                    // (object,DPVariable,table[key])), where the onEnter command sets input on
                    // this item's ControlAction node.
                    scrollerCmdStr.Append( string.Format( "({0} (,onEnter, {1}*TREE*{2}*FUNCTION*ControlAction*input SET 1)",
                       elem.Design, GalvavikScenePath, treeLeaf ) );
                    scrollerCmdStr.Append( string.Format( " ({0},DPVariable,{1}[{2}])",
                        elem.DataObject, elem.DataTable, elem.Key ) );
                    if ( isLinkedObject )
                    {
                        // A linked object is bound to the same table and key, which adds a second
                        // variable to each entry.
                        scrollerCmdStr.Append( string.Format( " ({0},DPVariable,{1}[{2}])",
                            linkedObject, elem.DataTable, elem.Key ) );
                    }
                    scrollerCmdStr.Append( ")" );

                    sb.AppendLine( string.Format( "Scroller: Item[{0}] Table: {1} Key: {2}", i, elem.DataTable, elem.Key ) );
                }
            }

            // Suffix the data list.
            scrollerCmdStr.Append( ";" );

            // Send the final command strings
            // Scroll Time
            // Data

            // Always set the scroll time before setting the data
            // otherwise we will get funny movement.

            cmdStr = string.Format( "{0}*TREE*{1}*FUNCTION*I2Scroller*ScrollTime SET {2}",
                GalvavikScenePath,RefContainer, Duration );
            response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );

            // Making the changes.
            cmdStr = string.Format( "GEOM*#{0}*active SET 1", GalvavikNodeId );
            // The plugin node is activated before its source is replaced.
            response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );

            // With no elements, the source sent is just ";".
            cmdStr = string.Format( "GEOM*#{0}*source SET {1}", GalvavikNodeId, scrollerCmdStr );
            response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );

            Log.Info( "{0}", sb.ToString() );

            if ( immediateReplace )
            {
                // reinitialize applies the new source at once, while the OnElementSourceChanged
                // path in the else branch is logged as taking effect after the next scroll.
                cmdStr = string.Format( "GEOM*#{0}*reinitialize INVOKE", GalvavikNodeId );
                response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );
                Log.Info( "Scroller: Immediate Replacement ({0}*TREE*{1})", GalvavikScenePath, RefContainer );
            }

            else
            {
                cmdStr = string.Format( "{0}*TREE*{1}*FUNCTION*I2Scroller*OnElementSourceChanged INVOKE", GalvavikScenePath, RefContainer );
                response = GalvavikConnection.Instance().SendGenericCmd( cmdStr, ConnectionSessionId );
                Log.Info( "Scroller: Replacement After Next Scroll ({0}*TREE*{1})", GalvavikScenePath, RefContainer );
            }
        }

        public ScrollerMode ScrollMode { get { return mode; } }
        public string LinkedObject { get { return linkedObject; } }

        /// <summary>
        /// Read by LoadData for vocal clips; unlike TTSAudioPath, it can be set after construction.
        /// </summary>
        public string TTSAudioDirector
        {
            get { return ttsAudioDirector; }
            set { ttsAudioDirector = value; }
        }

        public string TTSAudioPath { get { return ttsAudioPath; } }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public GalvavikI2Audio TTSAudio
        {
            get { return ttsAudio; }
            set { ttsAudio = value; }
        }

        public string GalvavikNodeId
        {
            get { return galvavikNodeId; }
            set { galvavikNodeId = value; }
        }

        /// <summary>
        /// Sent as the I2Scroller ScrollTime on every load; it is zero after construction.
        /// </summary>
        public long Duration
        {
            get { return duration; }
            set { duration = value; }
        }
    }
}
