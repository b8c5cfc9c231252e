namespace SELREFEN.I2.FS.Bulletin
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using SELREFEN.I2.Bulletin;

    /// <summary>
    /// The records the bulletin modules pass around; the shared tables and the data access are in
    /// h/w/I2/FS/Bulletin/BCommon.cs.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class BCommon
    {
        /// <summary>
        /// One current bulletin of one location, read from its DerivedBECrawl record. Times are
        /// the record's yyyyMMddHHmm(ss) strings.
        /// </summary>
        [Serializable]
        public sealed class BulletinRecord
        {
            public readonly string us; // derived key (the DAL key)
            public readonly string ut; // key of the bulletin record it was derived from
            public readonly string uu; // processing time
            public readonly string uw; // issue time
            public readonly string ux; // event end time
            public readonly string uy; // event expiration time
            public readonly string uz; // event tracking number
            public readonly string va; // office id
            public readonly string vb; // significance
            public readonly string vc; // phenomenon
            public readonly string vd; // label
            public readonly string ve; // text
            public readonly int vf; // audio style
            public readonly XmlDocument vg; // the DerivedBECrawl record
            public readonly BulletinInfo vh; // its settings
            public readonly string vj; // action code
            public readonly string vk; // event key: tracking number, office, phenomenon, significance
            public readonly string vl; // narrative text

            public BulletinRecord(string us, string ut, string uu, string uw, string ux, string uy, string uz, string va, string vb, string vc, string vd, string ve, int vf, XmlDocument vg, BulletinInfo vh, string vj, string vk, string vl)
            {
                this.us = us; this.ut = ut; this.uu = uu; this.uw = uw; this.ux = ux; this.uy = uy;
                this.uz = uz; this.va = va; this.vb = vb; this.vc = vc; this.vd = vd; this.ve = ve;
                this.vf = vf; this.vg = vg; this.vh = vh; this.vj = vj; this.vk = vk; this.vl = vl;
            }
        }

        /// <summary>
        /// The names of one type of location and the words after one name or after several.
        /// </summary>
        [Serializable]
        public sealed class LocationDef
        {
            public readonly FSharpList<string> vu;
            public readonly string vv;
            public readonly string vw;

            public LocationDef(FSharpList<string> vu, string vv, string vw)
            {
                this.vu = vu; this.vv = vv; this.vw = vw;
            }
        }

        /// <summary>
        /// The words after one and after several names of each location type that
        /// Formatting.getLocationTypeByCode gives.
        /// </summary>
        internal static readonly Dictionary<string, Tuple<string, string>> locationWords = new Dictionary<string, Tuple<string, string>>
        {
            { "counties", Tuple.Create(" County", " Counties") },
            { "parishes", Tuple.Create(" Parish", " Parishes") },
            { "municipalities", Tuple.Create(" Municipality", " Municipalities") },
            { "nolabel", Tuple.Create("", "") },
        };
    }
}
