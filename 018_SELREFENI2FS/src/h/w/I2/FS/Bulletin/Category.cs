/*
 * Holds three static F# function values over bulletin records: one mapping a list to a list, one
 * mapping a list to a sequence, and one mapping a record to a pair of strings. They are readonly
 * and assigned once, by the static constructor.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using BCommon = SELREFEN.I2.FS.Bulletin.BCommon;

namespace h.w.I2.FS.Bulletin
{
    internal static class Category
    {

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly static FSharpFunc<FSharpList<BCommon.BulletinRecord>, FSharpList<BCommon.BulletinRecord>> selectBulletins;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly static FSharpFunc<FSharpList<BCommon.BulletinRecord>, IEnumerable<BCommon.BulletinRecord>> orderBulletins;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly static FSharpFunc<BCommon.BulletinRecord, global::System.Tuple<string, string>> bulletinKey;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static int initCounter;

        /// <summary>
        /// The runtime runs this before any static member is read, so callers see the three fields
        /// already set.
        /// </summary>
        static Category()
        {
            bulletinKey = new SELREFEN.I2.FS.Bulletin.Category.bj();
            orderBulletins = new SELREFEN.I2.FS.Bulletin.Category.bk();
            selectBulletins = new SELREFEN.I2.FS.Bulletin.Category.bl();
        }

    }
}
