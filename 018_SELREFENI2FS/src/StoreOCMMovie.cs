/*
 * Stores an OCM movie file. The job takes the movie id from the part of fileName before its first
 * dot, moves the volatile file into location under the fixed name LOCM_Movie.ts, replacing any
 * earlier file there, and then records an expiration entry for that id and the new path.
 */
using System;
using System.IO;
using System.ServiceModel;
using Microsoft.FSharp.Core;
using SELREFEN.I2.FS;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using SELREFEN.Util.Logging;


namespace SELREFEN.I2.FS
{
    /// <summary>
    /// Handler for OCM processing
    /// </summary>
    public static partial class StoreOCMMovie
    {

        //job processor function
        [JobFactory("storeOCMMovieFile", JobQueue.Low)]        
        [JobFactorySummary("Store OCM movie", "Stores OCM movie file to specified location and updates datastore",
	        JobCategory.PPV)]
        public static void storeOCMMovieJob(
            JobContext context, 
            [JobFuncParameter("Location. Absolute path where the file is to be stored.", "")]  string location, 
            [JobFuncParameter("File Name. Target filename after processing and renaming.", "")] string fileName,
            [JobFuncParameter("File to process. This is the pathname to the volatile file.", "")] string file )
        {
            FSharpFunc<string, string>.InvokeFast(
                JobCommon.logf<FSharpFunc<string, FSharpFunc<string, Unit>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, Unit, string, Unit, Tuple<string, string>>("orig - storeOCMMovieJob %s %s")),
                file,
                fileName);
            // (1A-LOCM_Movie.ts results in 1A-LOCM_Movie, and LOCM_MOVIE.ts results in LOCM_MOVIE
            string[] s = fileName.Split('.');
            // Splitting on every dot keeps only the first segment, so "A.B.ts" gives "A"; a name
            // without a dot is used whole.
            string movieid = s[0];

            FSharpFunc<string, string>.InvokeFast(
                JobCommon.logf<FSharpFunc<string, FSharpFunc<string, Unit>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, Unit, string, Unit, Tuple<string, string>>("renamed - storeOCMMovieJob %s %s")),
                file,
                @"LOCM_Movie.ts");

            JobCommon.createDir.Invoke(location);
            // The stored name is always LOCM_Movie.ts whatever fileName is, so each call replaces
            // the previous movie in that folder.
            string newFullName = Path.Combine(location, @"LOCM_Movie.ts");
            // File.Move throws if the destination exists, so any earlier file is removed first.
            File.Delete(newFullName);
            File.Move(file, newFullName);


            createMovieExpirationRecord(movieid, newFullName);

        }
    }
}
