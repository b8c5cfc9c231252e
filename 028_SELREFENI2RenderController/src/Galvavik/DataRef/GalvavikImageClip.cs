/*
 * Prepares an image-clip plugin in the renderer's scene tree to show a loop of images.
 * ExecuteLoadCommands reads the loop file name, a validity flag, and the first and last image
 * times from the inherited DataTable. If the loop is valid, it sends a series of SET commands and
 * then an init INVOKE to the imageClip function of the RefContainer node. If the loop is marked
 * expired, it deactivates that node instead. Every command goes through the shared
 * GalvavikConnection instance using this reference's ConnectionSessionId.
 */
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.Util.Logging;
using SELREFEN.Util;
using System;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    public class GalvavikImageClip : GalvavikDataReference
    {
        #region Constructors

        /// <summary>
        /// Passes every argument straight to the base data reference; this class keeps no state of
        /// its own.
        /// </summary>
        public GalvavikImageClip(string name, string type, string key, string template)
            : base(name, type, key, template)
        {
        }
        /// <summary>
        /// Copy constructor used by Clone; because this class adds no fields, only the base copy
        /// runs.
        /// </summary>
        public GalvavikImageClip(GalvavikImageClip v)
            : base(v)
        {

        }
        #endregion

        #region Overrides

        public override object Clone()
        {
            return new GalvavikImageClip(this);
        }

        #endregion

        #region Helper Functions
        public override void ExecuteLoadCommands()
        {
            // Build Galvavik Command Strings
            // m_iExternalRemote = 1
            // m_iKeepUnder = 0
            // imageLoadFileName = path
            // imageClip()
            string treeCommand;
            string result;

            string loopFile;
            // A missing VlnFile is logged but is not fatal, and the commands below still go out
            // with an empty file name.
            if ( DataTable.ContainsKey("VlnFile") )
            {
                loopFile = DataTable["VlnFile"];
            }
            else
            {
                Log.Error("VlnFile not present in DataView for scene {0}", ParentScene.ScenePath);
                loopFile = string.Empty;
            }

            string loopValidTime;
            if (DataTable.ContainsKey("loopValidTime"))
            {
                loopValidTime = DataTable["loopValidTime"];
            }
            else
            {
                Log.Error("'loopValidTime' not present in DataView for scene {0}", ParentScene.ScenePath);
                // Defaulting to "0" makes a missing value behave like an expired loop, so the else
                // branch below deactivates the node.
                loopValidTime = "0";
            }

            // Only set up the clip if the loop is not marked as expired.
            if ( !string.IsNullOrEmpty( loopValidTime ) && loopValidTime != "0")
            {
                #region Start Now Script

                #region Set Start Time

                string startTime = DataTable["firstImageTime"];
                if ( !string.IsNullOrEmpty( startTime ) )
                {
                    // Converts the twelve-digit yyyyMMddHHmm stamp into the yyyy_MM_dd_HH:mm form
                    // sent to the plugin; an empty value passes through unchanged, and a stamp in
                    // any other layout makes ParseExact throw FormatException.
                    DateTime parseDt = DateTime.ParseExact( startTime, "yyyyMMddHHmm", null );
                    startTime = parseDt.ToString( "yyyy_MM_dd_HH:mm" );
                }

                #endregion

                #region Set End Time

                string endTime = DataTable["lastImageTime"];
                if ( !string.IsNullOrEmpty( endTime ) )
                {
                    DateTime parseDt = DateTime.ParseExact( endTime, "yyyyMMddHHmm", null );
                    endTime = parseDt.ToString( "yyyy_MM_dd_HH:mm" );
                }

                #endregion

                // Only intialize the clipper; don't start it.
                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*m_iExternalRemote SET 1", GalvavikScenePath, RefContainer);
                // All property SETs are sent before the init INVOKE at the end, so init runs
                // against the file name and time range just written.
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);

                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*m_iKeepUnder SET 0", GalvavikScenePath, RefContainer);
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);

                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*imageLoadFileName SET {2}", GalvavikScenePath, RefContainer, loopFile);
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);

                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*sStartTime SET {2}", GalvavikScenePath, RefContainer, startTime);
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);

                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*sEndTime SET {2}", GalvavikScenePath, RefContainer, endTime);
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);

                treeCommand = string.Format("{0}*TREE*{1}*FUNCTION*imageClip*init INVOKE", GalvavikScenePath, RefContainer);
                result = GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);
                #endregion
            }
            else
            {
                // An expired or missing loop hides the whole RefContainer node instead of
                // configuring the clip.
                treeCommand = string.Format("{0}*TREE*{1}*ACTIVE SET 0", GalvavikScenePath, RefContainer);
                GalvavikConnection.Instance().SendGenericCmd(treeCommand, ConnectionSessionId);
            }
        }

        #endregion
    }
}
