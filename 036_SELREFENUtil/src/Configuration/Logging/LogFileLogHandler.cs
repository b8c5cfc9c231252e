/*
 * Turns configured settings into a log-to-file handler. BaseFolder and FileBaseName are
 * alternatives. Make rejects setting both, turns a BaseFolder into a file base name under that
 * folder, and hands a new SELREFEN.Util.Logging.LogFileLogHandler, built from the four settings,
 * to the inherited Make overload.
 */
using System.ComponentModel;
using System.IO;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration.Logging
{
    [Description("Sends log to a log file.")]
    public class LogFileLogHandler : LogHandler
    {
        private string baseFolder;
        private string fileBaseName;
        private string fileExt;
        /// <summary>
        /// Defaults of 1 rotation per day and 10 retries apply when configuration leaves these
        /// unset. No range check is done here; the values go straight to the runtime handler in
        /// Make.
        /// </summary>
        private int rotPerDay = 1;
        private int rotationMaxRetries = 10;

        [Description("Base folder name. Using this overrides FileBaseName and sets up a log folder based on the process name of the logger. If not an absolute path, then this is relative to the Host installation directory.")]
        public string BaseFolder
        {
            get { return baseFolder; }
            set { baseFolder = value; }
        }

        [Description("Base file name. Is used in lieu of a BaseFolder setting. It can include directory and filename prefix.  If not an absolute path, then this is relative to the Host installation directory.")]
        public string FileBaseName
        {
            get { return fileBaseName; }
            set { fileBaseName = value; }
        }

        [Description("The file extension of the log file.")]
        public string FileExtension
        {
            get { return fileExt; }
            set { fileExt = value; }
        }

        [Description("The number of times to rotate the log file per day (1 = daily, 24 = hourly).")]
        public int RotationsPerDay
        {
            get { return rotPerDay; }
            set { rotPerDay = value; }
        }

        [Description("The maximum number of retry efforts to rotate a log file if it is access locked (Default: 10).")]
        public int RotationMaxRetries {
            get { return rotationMaxRetries; }
            set { rotationMaxRetries = value; }
        }

        public override Log.IHandler Make()
        {
            // Ensure setting configuration pair does not conflict or change existing use
            if (!string.IsNullOrEmpty(this.fileBaseName) && !string.IsNullOrEmpty(this.baseFolder))
                throw new System.ArgumentException("File Log Handler Configuration Error: Can not specify both FileBaseName and BaseFolder");

            // If base folder specified, then setup default log file folder in that folder w/ same path as process file name 
            // (i.e. base file name of [process name] in [base folder]\[process name]\
            if (!string.IsNullOrEmpty(this.baseFolder))
            {
                var pname = Log.GetProcessName();
                // For example, BaseFolder "C:\logs" with entry assembly "Host" gives
                // "C:\logs\Host". Because this assigns the field, a later Make on the same
                // instance sees both settings set and throws.
                this.fileBaseName = Path.Combine(BaseFolder, pname);
            }

            // If neither setting was given, fileBaseName stays null or empty and goes to the
            // runtime handler unchanged.
            return Make(new SELREFEN.Util.Logging.LogFileLogHandler(this.fileBaseName, this.fileExt, this.rotPerDay, this.rotationMaxRetries));
        }
    }
}
