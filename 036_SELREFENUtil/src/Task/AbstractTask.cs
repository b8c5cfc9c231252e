/*
 * Base for tasks that carries a name, description and details and allows Start and Stop to run at
 * most once each per instance. Subclasses call the protected Signal methods to raise Started,
 * Stopped and Exception. Overrides call base.Start or base.Stop first, so a repeated call throws
 * before any work is done.
 */
using System;
using System.ServiceProcess;

namespace SELREFEN.Util.Task
{
    public abstract class AbstractTask : MarshalByRefObject, ITask
    {
        // IDescribable    
        private String name;
        private String description;
        private String details;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String Details
        {
            get { return details; }
        }

        protected void SetDetails(String details)
        {
            this.details = details;
        }

        private bool startCalled;
        private bool stopCalled;

        /// <summary>
        /// The setter can reset the flag, which lets Stop run again.
        /// </summary>
        public bool IsStopCalled 
        {
            get { return stopCalled;}
            set { stopCalled = value; }
        }

        public virtual void Start()
        {
            // startCalled is never cleared, so a task that has stopped cannot be started again.
            if (startCalled)
            {
                throw new ApplicationException("Bug: You cannot start a task more than once, even after it has stopped!");
            }
            startCalled = true;
        }

        public virtual void Stop()
        {
            if (stopCalled)
            {
                throw new ApplicationException("Bug: You cannot stop a task more than once, even after it has started!");
            }
            stopCalled = true;
        }

        public event TaskEvent Started;
        public event TaskEvent Stopped;
        public event ExceptionEvent Exception;

        /// <summary>
        /// Handlers run synchronously on the thread that calls the signal; with no subscribers,
        /// nothing happens.
        /// </summary>
        protected void SignalStart()
        {
            if (Started != null)
            {
                Started(this);
            }
        }

        protected void SignalStop()
        {
            if (Stopped != null)
            {
                Stopped(this);
            }
        }

        protected void SignalException(Exception e)
        {
            if (Exception != null)
            {
                Exception(this, e );
            }
        }
    }
}
