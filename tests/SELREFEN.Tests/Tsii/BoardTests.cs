/*
 * Sets TSII_RECORD_DIR, then drives a Switcher, an OfflineDecoder and a FilePlayer on one Board
 * and reads back what they record in that folder. Bytes written to the decoder land in
 * offline-decoder.ts, and the switcher and player calls appear as text lines in tsii.log. The test
 * checks the log text and shows how each enum and time code is written there.
 */
using System;
using System.IO;
using SELREFEN.Tsii;
using Xunit;

namespace SELREFEN.Tests.Tsii
{
    /// <summary>
    /// The environment variable applies to the whole process, so tests in this collection are kept
    /// from running in parallel with each other.
    /// </summary>
    [Collection("TsiiBoard")]
    public class BoardTests
    {
        // The ById forms of 003's calls add the UseId flag (flags=1).
        [Fact]
        public void SwitcherDecoderAndFilePlayerRecordWhatTheyAreGiven()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tsii-test-" + Guid.NewGuid());
            // The variable is set before any board object exists and is cleared in finally, so
            // later tests do not record here.
            Environment.SetEnvironmentVariable("TSII_RECORD_DIR", dir);
            try
            {
                var board = new Board(Permissions.Control);
                using (var switcher = new Switcher(board, Permissions.Control))
                {
                    var start = new VideoTimeCode { hour = 10 };
                    var end = new VideoTimeCode { hour = 10, second = 30, frame = 15 };
                    // This logs as "SwitchInput 10:00:00.00 to 10:00:30.15": times are
                    // hh:mm:ss.ff, with frames after the dot, and OfflineDecoder is written as
                    // input=3.
                    switcher.SwitchInputById(start, end, InputSource.OfflineDecoder, 841, 842, 7);
                    // The forced switch is logged with only the input, written as 2, and the two
                    // ids, with no times or flags.
                    switcher.ForceSwitch(InputSource.OnlineDecoder, 208, 210);
                }
                using (var decoder = new OfflineDecoder(board, Permissions.Sink))
                {
                    decoder.Write(new byte[] { 0x47, 1, 2 });
                    // The two writes are appended in call order, so the file holds exactly the
                    // five bytes given.
                    decoder.Write(new byte[] { 0x47, 3 });
                }
                using (var player = new FilePlayer(board))
                {
                    // In the log, FilePlayerFmt_Hd is written as fmt=3, FilePlayerEnc_H264 as
                    // enc=2, the 1 as program=1 and the 9 as id=9.
                    player.loadFileById("/movies/ad.ts", FilePlayerFmt.FilePlayerFmt_Hd, FilePlayerEnc.FilePlayerEnc_H264, 1, 9);
                }

                Assert.Equal(new byte[] { 0x47, 1, 2, 0x47, 3 }, File.ReadAllBytes(Path.Combine(dir, "offline-decoder.ts")));
                string log = File.ReadAllText(Path.Combine(dir, "tsii.log"));
                Assert.Contains("SwitchInput 10:00:00.00 to 10:00:30.15 input=3 vpid=841 apid=842 flags=1 id=7", log);
                Assert.Contains("ForceSwitch input=2 vpid=208 apid=210", log);
                Assert.Contains("loadFile /movies/ad.ts fmt=3 enc=2 program=1 flags=1 id=9", log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TSII_RECORD_DIR", null);
                Directory.Delete(dir, true);
            }
        }
    }
}
