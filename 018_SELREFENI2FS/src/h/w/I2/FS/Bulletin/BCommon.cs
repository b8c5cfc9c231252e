/*
 * Holds static state shared by bulletin jobs: crawl group names for primary and SD outputs, geo
 * image tables built from XML definition files and their schemas, a data access layer, a bulletin
 * info table, a replaceable debug timer, a soak-mode poll interval and a stop counter. Every field
 * is created when the type is initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SELREFEN.I2.Bulletin;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util.DataAccess;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using SELREFEN.Util.JobProcessor;

namespace SELREFEN.I2.FS.Bulletin
{
    public static partial class BCommon
    {
        internal static readonly List<string> remGroupsPrimary = new List<string>(new string[] { "domestic/BulletinCrawl" });
        internal static readonly List<string> remGroupsSD = new List<string>(new string[] { "domesticSD/BulletinCrawl" });

        internal static readonly GeoImageTable<ImageSequenceDef> bisrTable =
          new GeoImageTable<ImageSequenceDef>("ImageSequenceDefs.xml", "ImageSequenceDefs.xsd");
        internal static readonly GeoImageTable<CMRDef> cmrTable =
          new GeoImageTable<CMRDef>("CMRDefs.xml", "CMRDefs.xsd");

        /// <summary>
        /// This Timer constructor sets an infinite due time and period, so the timer never fires
        /// its empty callback. Keeping it in an FSharpRef lets other code replace it with another
        /// timer.
        /// </summary>
        internal static readonly FSharpRef<System.Threading.Timer> sDebugTimer = new FSharpRef<System.Threading.Timer>(new Timer(new TimerCallback((Object signal) =>
          { })));
        internal static readonly SELREFEN.I2.Util.DataAccess.DataAccessLayer Dal = new SELREFEN.I2.Util.DataAccess.DataAccessLayer();
        internal static readonly BulletinInfoTable bulletinInfo = new BulletinInfoTable();

        internal static readonly FSharpRef<int> Slp_SoakModePollInterval_MSec = new FSharpRef<int>(-1);


        internal static int StopCount = 0;
    }
}
