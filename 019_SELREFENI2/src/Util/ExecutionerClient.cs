using System;
using System.Collections.Specialized;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Xml;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;
using System.Threading;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Sends a job to the execution service over net.tcp. Completion is detected through an output
    /// file's write time or through the service queue status.
    /// </summary>
    public class ExecutionerClient : IDisposable
    {
        FileInfo info;
        DateTime startTime;
        string workRequest;
        string tempFile;
        bool done;
        private readonly string chars = "abcdefghijklmnopqrstuvwxyz0123456789";	// 36 characters

        public ExecutionerClient(string job) : this(job, new NameValueCollection(), true) 
            {
            }

        public ExecutionerClient(string job, NameValueCollection parameters, bool async) : this(job, parameters, async, false)
            {
            }

        public ExecutionerClient(string job, NameValueCollection parameters, bool async, bool usesOutfile)
            {
            if (usesOutfile)
                {
                tempFile = SELREFEN.Util.Toolbox.GetTempFileName(Config.VolatileRoot, "exec");
                info = new FileInfo(tempFile);
                startTime = info.LastWriteTimeUtc;
                // The job writes its result to this temp file. A newer write time than the one
                // recorded here means the job is done.
                parameters.Add("_OutFile", tempFile); 
                }

            // The random token makes each request string unique, so the queue lookup in
            // IsJobRunning matches only this request.
            parameters.Add("_r", RandomToken());

            ExecuteRequest(job, parameters, async);
            }

        public void Dispose()
            {
            if (string.IsNullOrEmpty(tempFile)) return;

            if (File.Exists(tempFile))
                {
                File.Delete(tempFile);
                }

            this.tempFile = null;
            }

        public bool IsDone
            {
            get { return done; }
            }

        public string OutputFileName
            {
            get { return tempFile; }
            }

        public bool WaitForRequest()
            {
            return WaitForRequest(2000);
            }


        public bool WaitForRequest(int milli)
            {
            // The return value means "still running", so false is returned once the job is done.
            if (IsDone) return false;

            if (!string.IsNullOrEmpty(OutputFileName))
                {
                // if we have an outputfile look at it's time to see if the request is done.

                info.Refresh();
                if (info.LastWriteTimeUtc > startTime)
                    {
                    done = true;
                    return false;
                    }

                // have we been told to wait?

                if (milli > 0)
                    {
                    // how to wait smart?  Using a fileSystemWatcher works since it only reacts when an 
                    // event occurs... but it only watches for events from the time it was created.  Using 
                    // this we could miss an event that occurs just before we create our watcher.  We could 
                    // create it at the making of our request, but it's probably simpler to simply check 
                    // the file's time using the built in file info system and wait for the time to 
                    // change in between checks.

                    // make a watcher

                    string dir = Path.GetDirectoryName(OutputFileName);
                    string fil = Path.GetFileName(OutputFileName);

                    using (FileSystemWatcher watcher = new FileSystemWatcher(dir, fil))
                        {
                        // look for changes to the file attributes...

                        watcher.NotifyFilter = NotifyFilters.Attributes;

                        // start watching...

                        watcher.EnableRaisingEvents = true;

                        // wait for something to happen - but only for the given time...

                        var res = watcher.WaitForChanged(WatcherChangeTypes.Changed, milli);
                        done = !res.TimedOut;
                        }
                    }
                }
            else
                {
                // Without an output file, the only completion check is the queue status lookup
                // below.
                Thread.Sleep(milli); // if we're not going to poll for anything, wait again
                }

            if (!done)
                {
                // A job that no longer appears in the queue is treated as done. Each check starts
                // a synchronous getQueueStatus job.
                if (!IsJobRunning())
                    {
                    done = true;
                    }
                }

            return !done;
            }

        /// <summary>
        /// The factory and channel are kept per thread. Both are recreated once the factory is
        /// closing, closed or faulted, and the channel alone once it is.
        /// </summary>
        [ThreadStatic]
        private static ChannelFactory<IExecutioner> _factory = null;
        [ThreadStatic]
        private static IExecutioner _executioner = null;

        private static IExecutioner Executioner
            {
            get
                {
                if (_factory != null)
                    {
                    if (_factory.State == CommunicationState.Closed ||
                        _factory.State == CommunicationState.Closing ||
                        _factory.State == CommunicationState.Faulted)
                        {
                        _factory = null;
                        _executioner = null;
                        }
                    }

                ICommunicationObject channel = _executioner as ICommunicationObject;
                if (channel != null &&
                    (channel.State == CommunicationState.Closed ||
                     channel.State == CommunicationState.Closing ||
                     channel.State == CommunicationState.Faulted))
                    {
                    channel.Abort();
                    _executioner = null;
                    }

                if (_factory == null)
                    {
                    _factory = new ChannelFactory<IExecutioner>(new NetTcpBinding(), new EndpointAddress(new Uri(Config.Executioner.RemotingUri)));
                    }

                if (_executioner == null)
                    {
                    _executioner = _factory.CreateChannel();
                    }

                return _executioner;
                }
            }

        private void ExecuteRequest(string request, NameValueCollection parameters, bool async)
            {
            StringBuilder b = new StringBuilder();
            b.AppendFormat("{0}(", request);
            bool first = true;
            foreach (string key in parameters.AllKeys)
                {
                // Parameters with empty values are left out. A null value throws here.
                if (parameters[key].Length > 0)
                    {
                    if (first)
                        {
                        b.AppendFormat("{0}={1}", key, parameters[key]);
                        first = false;
                        }
                    else
                        {
                        b.AppendFormat(",{0}={1}", key, parameters[key]);
                        }
                    }
                }
            b.AppendFormat(")");

            workRequest = b.ToString();

            if (async)
                {
                Executioner.ExecuteAsync(workRequest);
                }
            else
                {
                Executioner.Execute(workRequest);
                done = true;
                }
            }

        private bool IsJobRunning()
            {
            using (ExecutionerClient q = new ExecutionerClient("getQueueStatus", new NameValueCollection(), false, true))
                {
                XmlDocument doc = new XmlDocument();
                doc.Load(q.OutputFileName);
                // The request string is compared with each job's workRequest attribute.
                foreach (XmlElement job in doc.SelectNodes("/Queues/Queue/Job"))
                    {
                    if (job.HasAttribute("workRequest") && job.GetAttribute("workRequest") == workRequest) return true;
                    }
                return false;
                }
            }

        private string RandomToken()
            {
            Random random = new Random(Guid.NewGuid().GetHashCode());
            StringBuilder b = new StringBuilder(32);
            for (int i = 0; i < 32; i++)
                {
                // Random.Next(n) returns 0 to n-1, so with n = 35 the last character, '9', is
                // never picked.
                b.Append(chars[random.Next(chars.Length - 1)]);
                }
            return b.ToString();
            }
        }
    }
