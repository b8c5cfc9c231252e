using System;
using System.IO;

using SELREFEN.Util.Logging;

namespace prov
{
    public class Logger
    {
        /// <summary>
        /// When null, messages go only to Log and the console.
        /// </summary>
        public static string logFile;
        /// <summary>
        /// msg is a composite format string for all three outputs, so literal braces must be
        /// doubled.
        /// </summary>
        public static void Debug(string msg, params object[] args)
        {
            WriteLine("");          // we need a newline, for some reason SELREFEN Log doesn't seem to give it
            Log.Debug(msg, args);
            WriteLine(msg, args);
            WriteToLog(MsgType.Debug, msg, args);
        }
        public static void Info(string msg, params object[] args)
        {
            WriteLine("");          // we need a newline, for some reason SELREFEN Log doesn't seem to give it
            Log.Info(msg, args);
            WriteLine(msg, args);
            WriteToLog(MsgType.Info, msg, args);
        }
        public static void Error(string msg, params object[] args)
        {
            WriteLine("");          // we need a newline, for some reason SELREFEN Log doesn't seem to give it
            Log.Error(msg, args);
            WriteLine(msg, args);
            WriteToLog(MsgType.Error, msg, args);
        }
        static void WriteToLog(MsgType type, string msg, params object[] args)
        {
            if (logFile == null)
                return;
            // Opened for each message. OpenOrCreate plus seeking to the end appends, and disposing
            // the writer closes the stream.
            FileStream file = new FileStream(logFile, FileMode.OpenOrCreate);
            file.Seek(0, SeekOrigin.End);
            using (StreamWriter stream = new StreamWriter(file))
            {
                // Each line is the local time, "...", the type and the formatted message.
                stream.WriteLine("{2}...{0}: {1}", type, string.Format(msg, args), DateTime.Now.ToString());
            }
        }
        static void WriteLine(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
        }
        public enum MsgType { Info, Error, Debug}
    }
}
