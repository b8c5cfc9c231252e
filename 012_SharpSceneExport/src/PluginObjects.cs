/*
 * Holds a fixed, shared table of plugin descriptors: for each plugin name, the list of parameters
 * the exporter reads, each with a type and a name. Every table entry is built by the private
 * Plugin helper when the class is first used. The helper turns each compact "type name" string
 * into a PluginParam struct and wraps the resulting array in a PluginObject. Across the table,
 * parameter types are written as int, float, string, bool or container. Entries with no
 * parameters, such as "Image", get an empty Params array rather than null. Lookups by name must
 * scan the array, because nothing here indexes it.
 */
namespace SharpSceneExport
{
    internal class PluginObjects
    {
        /// <summary>
        /// Shared by all code: the plugins, with their parameters, that the exporter reads; DumpFull
        /// dumps these.
        /// </summary>
        public static PluginObject[] Objects =
        {
            Plugin("3DBorder", "int BorderQuality"),
            Plugin("3DMapSetting", "int PolygonQuality", "float PolygonQualityFactor", "float windowHeightPercents", "int windowMode", "int windowUnits", "float windowWidthPercents"),
            Plugin("ControlDPObject", "string description", "bool isTable", "string tableName", "int type"),
            Plugin("CWMClient", "string CMR", "bool UseCmr", "int texCompress"),
            Plugin("Data3DObject", "string FieldName", "string Prefix", "string Suffix"),
            Plugin("DataAction", "string Action", "string FieldName"),
            Plugin("DataActionTable", "string DefaultAction", "string FieldName", "string Action1", "string Action2", "string Action3", "string Action4", "string Action5", "string Action6", "string Action7", "string Action8", "string Action9", "string Action10", "string Action11", "string Action12", "string Action13", "string Action14", "string Action15", "string Action16", "string Action17", "string Action18", "string Action19", "string Action20"),
            Plugin("DataAlpha", "string FieldName"),
            Plugin("DataAnim", "string FieldName"),
            Plugin("DataArrow", "string FieldName"),
            Plugin("DataCenter", "string FieldName"),
            Plugin("DataCondition", "string Action", "string ElseAction", "bool ElseEnable", "string FieldName"),
            Plugin("DataGraph", "string FieldName"),
            Plugin("DataGraphPoint", "string FieldName"),
            Plugin("DataImage", "string FieldName", "string Prefix", "string Suffix"),
            Plugin("DataInRange", "string FieldName", "string result"),
            Plugin("DataKey", "string FieldName"),
            Plugin("DataKeyFrame", "string FieldName"),
            Plugin("DataKeyFrame2", "string FieldName"),
            Plugin("DataMathObject", "string FieldName", "string result"),
            Plugin("DataObject", "string FieldName", "string Fields", "string TypeStr"),
            Plugin("DataObjectTracker", "string DestField", "container objContainer", "int type", "bool useObjContainer"),
            Plugin("DataParameter", "string FieldName", "string functionName"),
            Plugin("DataPosition", "string FieldName"),
            Plugin("DataRotation", "string FieldName"),
            Plugin("DataScale", "string FieldName"),
            Plugin("DataSelector", "string FieldName"),
            Plugin("DataSwitch", "string FieldName"),
            Plugin("DataTable", "string TableName", "string TypeStr"),
            Plugin("DataTemo", "string FieldName"),
            Plugin("DataText", "string FieldName"),
            Plugin("GeoPolygonManager", "container DesignTargetContainer"),
            Plugin("I2Audio", "bool AllowClipTruncate", "float AudioBalance", "float AudioLevel", "int AudioTrack", "container DataPointContainer", "string Description", "string EndPointName", "int ExtraLeadOutFrames", "bool IncludeTransitionAfter", "int InitialDelayFrames", "float InputAudioMix", "int Mode", "string PausePointName", "string TTSAudioDirector", "int WhenToEndIntro", "int WhenToEndPause", "int WhenToStart"),
            Plugin("I2DataPoint", "bool UseSequence", "int SequenceGroup", "int SequenceNum"),
            Plugin("I2DataPointDesign", "container DesignTargetContainer"),
            Plugin("I2DataWriter", "string SourceDataField", "string SourceDataType", "string TargetDataField", "string TargetDataType"),
            Plugin("I2DesignAutoLayout", "int LayoutFrame"),
            Plugin("I2ExternalImage", "int MaxWidth", "int MaxHeight", "int MinWidth", "int MinHeight"),
            Plugin("I2ExternalImageDesign", "int MaxWidth", "int MaxHeight", "int MinWidth", "int MinHeight", "container DesignTargetContainer"),
            Plugin("I2ExternalPhoto", "int MaxWidth", "int MaxHeight", "int MinWidth", "int MinHeight"),
            Plugin("I2ExternalPhotoDesign", "int MaxWidth", "int MaxHeight", "int MinWidth", "int MinHeight", "container DesignTargetContainer"),
            Plugin("I2Image"),
            Plugin("I2ImageDesign", "container DesignTargetContainer"),
            Plugin("I2ImageSequence", "string SequenceType"),
            Plugin("I2Map", "int imageryType"),
            Plugin("I2MinMaxController", "float DataRange", "string FieldName", "int Mode", "int SequenceGroup"),
            Plugin("I2MovieClip", "int InitialDelayFrames", "container MovieContainer", "string PausePointName"),
            Plugin("I2PausePointController", "string FieldName", "string Name", "int TotalDurationOffset"),
            Plugin("I2PlaylistScrollElementDesign", "container TargetScrollerContainer"),
            Plugin("I2PlaylistScroller", "float DelayOffset", "int DelayVisibilityFrames", "string DirectorName", "int FinalTruncatedFrames", "int InitialDelay", "int InitialTransitionFrames", "int LeadOutDelay", "float LeadOutDelayOffset", "float PlayOffset", "int RepeatedItemCount", "int Type"),
            Plugin("I2RoadLabelManager"),
            Plugin("I2SceneExport", "string Metadata", "int Resolution"),
            Plugin("I2ScenePreload", "bool UseStartTime"),
            Plugin("I2SceneTransitionInfo", "int InitialOffsetFrames", "string InitialPausePointName"),
            Plugin("I2ScrollElementDesign", "container DataTableContainer"),
            Plugin("I2Scroller", "container LinkedObjectContainer", "int Mode", "container ScrollElementDesignContainer", "container TextToSpeechObjectContainer"),
            Plugin("I2ScrollerLinkedObject", "container DataTableContainer"),
            Plugin("I2Stats", "container ImageClipContainer"),
            Plugin("I2Text", "bool AllowNewLine"),
            Plugin("I2TextDesign", "bool AllowNewLine", "container DesignTargetContainer"),
            Plugin("I2WarningPolygons"),
            Plugin("I2Window"),
            Plugin("Image"),
            Plugin("imageClip", "int iMemoryType", "bool m_iGeoRef"),
            Plugin("LabelManager"),
            Plugin("MoGalvavik", "string ClipURI"),
            Plugin("Reference"),
            Plugin("RFXSmoke"),
            Plugin("Scroller", "int mode"),
            Plugin("Text", "string text", "string font"),
            Plugin("WPoint"),
            Plugin("WPosition"),
        };

        /// <summary>
        /// Each parameter is given as "type name", e.g. "int Mode".
        /// </summary>
        private static PluginObject Plugin(string name, params string[] pluginParams)
        {
            // Allocates one slot per parameter string; a call with no parameters yields a
            // zero-length array.
            PluginParam[] result = new PluginParam[pluginParams.Length];
            for (int i = 0; i < pluginParams.Length; i++)
            {
                // Each string must contain a space separating type from name. For example,
                // "container DesignTargetContainer" becomes Type "container" and Name
                // "DesignTargetContainer". A string with no space leaves parts with a single
                // element, so reading parts[1] throws IndexOutOfRangeException. With more than one
                // space, everything after the second part is dropped.
                string[] parts = pluginParams[i].Split(' ');
                result[i] = new PluginParam(parts[0], parts[1]);
            }
            // The array is stored as-is, so the PluginObject holds this same array.
            return new PluginObject(name, result);
        }

        /// <summary>
        /// A parameter as a plain value pair: Type is the type word written before the space, such
        /// as "float", and Name is the identifier after it.
        /// </summary>
        public struct PluginParam
        {
            public string Type;
            public string Name;

            public PluginParam(string type, string name)
            {
                Type = type;
                Name = name;
            }
        }

        /// <summary>
        /// Copying this struct copies only the reference to Params, so copies share one array, and
        /// changing an element through any copy is seen by all of them.
        /// </summary>
        public struct PluginObject
        {
            /// <summary>
            /// Matches the plugin name exactly as written in the table, including case, for example
            /// "imageClip" next to "Image".
            /// </summary>
            public string Name;
            /// <summary>
            /// Keeps the order in which parameters were listed. For example, "DataActionTable" has
            /// its default action and field name first, followed by Action1 to Action20 in
            /// sequence.
            /// </summary>
            public PluginParam[] Params;

            public PluginObject(string name, PluginParam[] pluginParams)
            {
                Name = name;
                Params = pluginParams;
            }
        }
    }
}
