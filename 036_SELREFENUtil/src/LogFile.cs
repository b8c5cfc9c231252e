namespace SELREFEN.Util
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Schema;

    /// <summary>
    /// LogFile class.
    /// </summary>
	public class LogFile
	{
		/// <summary>
		/// Static, so the process name from the most recently constructed LogFile applies to
		/// entries from every instance.
		/// </summary>
		private static string process;

		/// <summary>
		/// Serializes Write within one instance only. Two instances with the same base name share
		/// files but not this lock.
		/// </summary>
		private object key = new object();

		private string baseName;
		private string extension;

		/// <summary>
		/// workFile is the live file always written to. curFile is the interval name it gets
		/// renamed to once the interval changes.
		/// </summary>
		private string workFile;
		private string curFile;

		private XmlTextWriter writer;

		private int rotationsPerDay;
		private bool timestampEntry;
		int[] rotationTimes;

        // maximum number of log rotation retries when the rotation fails in RotateFile()
        private int maxFileRotationRetries;

		/// <summary>
		/// LogFile constructor.
		/// </summary>
		/// <param name="baseName">base name of the log file.</param>
		/// <param name="extension">extension of the log file.</param>
		/// <param name="rotationsPerDay">number of times per day that the log should be rotated.</param>
		/// <param name="timestampEntry">whether to timestamp the entry that is written.</param>
		/// <param name="processName">the process name to place in the log file.  If specified, this overrides the process name determined from the caller.</param>
		public LogFile(string baseName, string extension, int rotationsPerDay, bool timestampEntry = true, string processName="", int maxFileRotationRetries = 10)
		{
			Init(baseName, extension, rotationsPerDay, timestampEntry, processName, maxFileRotationRetries);
		}

		/// <summary>
		/// LogFile constructor.
		/// </summary>
		/// <param name="baseName">base name of the log file.</param>
		/// <param name="extension">extension of the log file.</param>
		/// <param name="rotationsPerDay">
		/// number of times per day that the log file should be rotated.
		/// Rotation will occur evenly spaced throughout the day.
		/// The maximum value this can take on is 86400, i.e., once per second.
		/// A value of 0 or lower will result in a single daily rotation at midnight.
		/// </param>
		/// <param name="timestampEntry">whether to timestamp the entry that is written.</param>
		void Init(string baseName, string extension, int rotationsPerDay, bool timestampEntry, string processName, int maxFileRotationRetries)
		{
			const int SECONDS_PER_DAY = 24*60*60;

			if(string.IsNullOrEmpty(extension))
				throw new ArgumentException("extension must be provided", "extension");

			this.baseName = baseName;
			this.extension = "." + extension;

            workFile = Toolbox.GetFilePath(
                string.Format("{0}{1}",
                    this.baseName,
                    this.extension)
            );

			var dir = GetDir(workFile);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			// Zero, negative or 1 all give one interval ending at midnight (86400).
			if(rotationsPerDay <= 1)
			{
				this.rotationsPerDay = 1;
				rotationTimes = new int[]{SECONDS_PER_DAY};
			}
			else
			{
				if(rotationsPerDay > SECONDS_PER_DAY)
					rotationsPerDay = SECONDS_PER_DAY;

				this.rotationsPerDay = rotationsPerDay;
				// 24 rotations give span 3600 and ends 3600, 7200, …, 82800, 86400. With 7, span
				// is 12342 and the last slot absorbs the remainder: 86400 − 6×12342 = 12348 s.
				int span = SECONDS_PER_DAY/rotationsPerDay;
				rotationTimes = new int[rotationsPerDay];
				for(int i=0;i<rotationsPerDay-1;i++)
					rotationTimes[i] = (i+1) * span;
				rotationTimes[rotationsPerDay-1] = SECONDS_PER_DAY;
			}

			this.timestampEntry = timestampEntry;

			// The default "" means no process attribute is written.
			process = processName;

            this.maxFileRotationRetries = maxFileRotationRetries;
		}

		/// <summary>
		/// Write/Append data to the log file
		/// </summary>
		/// <param name="doc">XmlDocument representing the data that will be written to the file.</param>
		public void Write(XmlDocument doc)
		{
			lock(key)
			{
				var wr = GetLogWriter();
				
				// The attributes are set on the caller's document and stay there after the write.
				if(timestampEntry)
					doc.DocumentElement.SetAttribute("dateTime", DateTime.Now.ToString("M/dd/yyyy hh:mm:ss.fff tt"));

				if(!string.IsNullOrEmpty(process))
					doc.DocumentElement.SetAttribute("process", process);

				doc.DocumentElement.WriteTo(wr);
				// Each entry ends with a NUL character, so the file holds back-to-back XML
				// elements rather than one document.
				wr.WriteRaw("\0");
				wr.Flush();
			}
		}

		private XmlTextWriter GetLogWriter()
		{
			string curName = BuildLogName();

			if(curName == curFile)
				return writer;

			// Close the current file.
			if(curFile != null)
			{
				writer.Close();
				
				// Renames the live file to the previous interval's name, deleting any file already
				// there. Names repeat weekly, so last week's file for the same slot is replaced.
				RotateFile(workFile, curFile);
			}

			curFile = curName;

			// On the first write curFile is null, so a live file left from an earlier run is
			// appended to, not rotated. FileShare.Read lets readers open it meanwhile.
			StreamWriter strm = new StreamWriter(new FileStream(workFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
			strm.BaseStream.Seek(0, SeekOrigin.End);
			writer = new NoNamespaceXmlWriter(strm);
			
			writer.Formatting = Formatting.Indented;

			return writer;
		}

		private int FindInterval(DateTime tm)
		{
			// Returns the first slot whose end exceeds the time of day. With 24 rotations, 05:30
			// gives 5 and 23:59:59 gives 23. The last end, 86400, exceeds every time of day, so a
			// slot is always found.
			int interval = 0, totalSecs = tm.Hour * 3600 + tm.Minute * 60 + tm.Second;
			for(int i=0;i<rotationsPerDay;i++)
			{
				if(totalSecs < rotationTimes[i])
				{
					interval = i;
					break;
				}
			}
            
			return interval;
		}

		private string BuildLogName()
		{
			DateTime tm = DateTime.Now;
			// Example name: "base-1-5-of-24.log" is Monday, 05:00–05:59, hourly rotation.
			int dayOfWeek = (int) tm.DayOfWeek;
			int interval = FindInterval(tm);

			string val = string.Format("{0}-{1}-{2}-of-{3}{4}"
							, this.baseName
							, (int) dayOfWeek
							, interval
							, this.rotationsPerDay
							, this.extension);

            val = Toolbox.GetFilePath(val);
	
			return val;
		}

        // rotate the log file to ensure it has not been locked by another program (eg browser in IE SSL mode)
        private void RotateFile(string src, string dst)
        {
            // RetryWork reports both outcomes by exception. Giving up is rethrown to Write's
            // caller; success after retries is only recorded.
            try
            { 
                RetryWork(
                          "RotateFile",
                           maxFileRotationRetries,
                           ex => ex.GetType().IsAssignableFrom(typeof(IOException)),
                           () => { 
                                 // File.Move fails if dst exists, so dst is deleted first.
                                 // File.Delete does not throw when dst is missing.
                                 File.Delete(dst);
                                 File.Move(src, dst);
                                 },
                           100,
                           1000
                         );
            }
            catch (LogFileRetriesException ex)
            {
                // if the # of retries exceeded the max allowed
                if (ex.ExceeededMaxRetries) throw; 
                
                // otherwise log a file with the # of retries performed and the reason for the retry
                LogRetryAttempts(ex);
            }
        }

        /// <summary>
        /// Appends one line per retried rotation to "&lt;workFile&gt;.Retries". Any failure while
        /// writing it is ignored.
        /// </summary>
        private void LogRetryAttempts(LogFileRetriesException ex)
        {
            try
            {
                using (var sw = new StreamWriter(workFile + ".Retries", true))
               {
                    sw.WriteLine(string.Format("{0} : {1}", DateTime.Now, ex.Message));
                   
               }   
            }
            catch
            {
                // can't proceed if the writer can't be instantiated
            }
        }

        /// <summary>
        /// This method takes a string as the activity name, 
        /// an int as the max number of retries, a predicate 
        /// that tests to see if a retry makes sense, the actual 
        /// work to do, a min-max range for a random delay. 
        /// </summary>
        private void RetryWork(
               string activity, 
               int maxRetries, 
               Predicate<Exception> retryCheck, 
               Action work,
               int minRetryDelay = 100, 
               int maxRetryDelay = 1000
               )
        {
            // The work runs up to maxRetries + 1 times: 10 retries means 11 attempts. Each wait is
            // 100–999 ms, because Next excludes the upper bound. maxRetries 0 means one attempt.
            Random r = new Random();
            int i = 0;
            bool success;

            do
            {
                try
                {
                    // this retry loop executes any code passed in
                    // from the caller as the work parameter
                    work();
                    success = true;
                }
                catch (Exception ex)
                {
                    if (!retryCheck(ex)) throw;
                   
                    if (i >= maxRetries)
                    {
                        var exceededRetry = true;
                        var innerException = ex;
                        throw new LogFileRetriesException(workFile, activity, i, exceededRetry, innerException);
                    }

                    // sleep for a random amount of time
                    System.Threading.Thread.Sleep(r.Next(minRetryDelay, maxRetryDelay));
                    success = false;
                    i++;
                }

            } while (!success);

            // Success after retries still throws. Callers must treat ExceeededMaxRetries == false
            // as success.
            if (i > 0)
            {
                // at this point, RotateFile succeeded,
                // but it took some retries, throw the exception
                // so it gets logged in a sidecar file to
                // make that information avaialble after the fact
                throw new LogFileRetriesException(workFile, activity, i);
            }
        }

        private static string GetDir(string filePath)
        {
            return Path.GetDirectoryName(filePath);
        }
	}

    public class LogFileException : Exception
    {
        public string Filename;

        public LogFileException(string filename, Exception innerException)
            : base("", innerException)
        {
            Filename = filename;
        }

        /// <summary>
        /// The base message is replaced with one naming the file; the underlying error is in
        /// InnerException.
        /// </summary>
        public override string Message
        {
            get
            {
                return string.Format("LogFile, {0}, exception occurred", Filename);
            }
        }
    }

    public class LogFileRetriesException : LogFileException
    {
        public int NbrRetries;
        public bool ExceeededMaxRetries;
        public string Activity;

        public LogFileRetriesException(string filename, string activity, int nbrRetries,  bool exceededMaxRetries = false, Exception innerException = null)
            : base(filename, innerException)
        {
            Activity = activity;
            NbrRetries = nbrRetries;
            ExceeededMaxRetries = exceededMaxRetries;
        }

        public override string Message
        {
            get 
            { 
                // For example: "LogFile, app.log, Succeed RotateFile, but it took 2 retries".
                return ExceeededMaxRetries ? 
                    string.Format("LogFile, {0}, Failed {1} after {2} retries", Filename, Activity, NbrRetries) : 
                    string.Format("LogFile, {0}, Succeed {1}, but it took {2} retries", Filename, Activity, NbrRetries);
            }
        }
    }

}
