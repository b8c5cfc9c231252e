/*
 * Receives a file name instead of stream data and has the board's file player load that file with
 * the configured format, encoding and program. The block bytes are decoded as UTF-16, which
 * matches how FileDataSource encodes the name in file-player mode, and the block id is passed on
 * as the load id.
 */
using System.IO;
using System.Text;
using SELREFEN.I2.Common;
using SELREFEN.Tsii;
using SELREFEN.Util.Logging;
namespace SELREFEN.I2.DataPump.DataSinks
{
	class T2FilePlayerSink:IDataSink
	{
        public T2FilePlayerSink()
        {
        }
        #region IDataSink Members
        public void Setup()
        {
        }

        public void Teardown()
        {
        }
        public void WriteData(ulong id, byte[] data)
        {
            //internally, data is the unicode file name
            string filename = System.Text.Encoding.Unicode.GetString(data);
            var fmt = SELREFEN.I2.Util.Config.DefaultFileFormat;
            var enc = SELREFEN.I2.Util.Config.DefaultFileEncoding;
            int prg = SELREFEN.I2.Util.Config.DefaultProgram;

            // An unknown format or encoding falls back to the player default, and a negative
            // program number becomes 1; a missing file is logged and skipped.
            if (fmt == FilePlayerFmt.FilePlayerFmt_Unknown)
                fmt=FilePlayerFmt.FilePlayerFmt_Default;
            if (enc == FilePlayerEnc.FilePlayerEnc_Unknown)
                enc = FilePlayerEnc.FilePlayerEnc_Default;
            if(prg <0)
                prg = 1;

            if (!File.Exists(filename))
            {
                Log.Error("File does not exist:"+filename);
                return;
            }
            Log.Info("Loading file {0}, fmt = {1}, enc = {2}, prg = {3}, id = {4}",
                filename, fmt.ToString(), enc.ToString(), prg, id);
           
            using (SafeBoard board = new SafeBoard(Permissions.Sink))
            {
                using (FilePlayer fp = new FilePlayer(board))
                {
                    // A new board and player are opened for each file and disposed once loadFile
                    // returns.
                    fp.loadFile(filename, fmt, enc, prg, FilePlayerFlags.FilePlayerFlag_None, (uint)id);
                }
            }
        }
        #endregion
    }
}
