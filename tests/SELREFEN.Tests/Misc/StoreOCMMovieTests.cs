/*
 * Runs storeOCMMovieFile through a job processor that has only the F# library's function factory
 * and the Low queue. It then checks that the file was moved and recorded. FileName
 * 1A-LOCM_Movie.ts yields a moved file named LOCM_Movie.ts, while the OCMMovie record keeps the
 * prefix in its key, 1A-LOCM_Movie. The record's File element holds the new path.
 */
using System.Collections.Generic;
using System.IO;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.Misc
{
    public class StoreOCMMovieTests
    {
        [Fact]
        public void TheMovieIsMovedToItsLocationAndRecorded()
        {
            string root = InstallTree.Make();
            string file = Path.Combine(root, "Volatile", "upload.bin"), location = Path.Combine(root, "OCM", "Movies");
            // Only the source folder is created here. OCM/Movies is left for the job to make.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "movie");
            var paths = new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.I2FSharpLib.dll") };
            var processor = new JobProcessor("test");
            processor.AddJobFactory(new JobFuncFactoryReflection(paths));
            processor.AddJobQueue(JobQueue.Low.ToString());
            processor.Start();
            try { processor.EnqueueJobAndWait("storeOCMMovieFile(Location=" + location + ", FileName=1A-LOCM_Movie.ts, File=" + file + ")"); }
            finally { processor.Stop(); }

            string moved = Path.Combine(location, "LOCM_Movie.ts");
            Assert.False(File.Exists(file));
            Assert.Equal("movie", File.ReadAllText(moved));
            Assert.Equal(moved, new DataAccessLayer().Get("OCMMovie", "1A-LOCM_Movie").SelectSingleNode("OCMMovie/File").InnerText);
        }
    }
}
