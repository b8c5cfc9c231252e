/*
 * Holds shared static state: one string-to-string F# function and a mutable integer.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace SELREFEN.I2.FS.StarBundle
{
    static partial class StarBundleProcessors
    {
        internal static readonly FSharpFunc<string, string> textTransform;
        internal static int sharedValue;

        static StarBundleProcessors()
        {
            // Runs once before first static access, so textTransform is set before any read.
            textTransform = new DataTypeOfFile();
        }
    }
}
