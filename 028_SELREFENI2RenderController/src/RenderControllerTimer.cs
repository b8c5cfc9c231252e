/*
 * One-shot timer for a DateTimeFrames moment. It runs its Elapsed handlers either from a
 * SingleFireTimer set to the local clock time or from a callback scheduled on TSIIBoard. The
 * constructor picks the backend once, and Start and Stop forward to whichever was picked. Handlers
 * are added and removed without locks, and all of them run through Fire.
 */
using System;
using System.Collections.Generic;
using SELREFEN.Util;
using System.Threading;
using System.Timers;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Timers;
using SELREFEN.I2.Util;


namespace SELREFEN.I2.RenderController
{
    public class RenderControllerTimer
    {
        #region Members
        #region Events
        /// <summary>
        /// Backing delegate for Elapsed, changed only through compare-and-swap in the accessors.
        /// </summary>
        private event ElapsedEventHandler _Elapsed;
        private ManualResetEvent _Event;
        private bool _mustReleaseEvent;
        /// <summary>
        /// Null when the TSIIBoard backend is used. Start and Stop test it to choose the backend.
        /// </summary>
        private SingleFireTimer _WindowsTimer;
        #endregion Events
        public readonly DateTimeFrames DateTimeToRun;
        #endregion Members

        public event ElapsedEventHandler Elapsed
        {
            // Lock-free add: the handler is combined with the last seen delegate, and the result
            // is stored only if _Elapsed still holds that value. If another thread changed it in
            // between, CompareExchange returns the new value and the loop retries with it, so
            // concurrent subscriptions are not lost.
            add
            {
                ElapsedEventHandler SubscribedDelegate = _Elapsed;
                ElapsedEventHandler AssumedValue;

                do
                {
                    AssumedValue = SubscribedDelegate;
                    ElapsedEventHandler NewDelegate = (ElapsedEventHandler)Delegate.Combine(AssumedValue, value);
                    SubscribedDelegate = Interlocked.CompareExchange<ElapsedEventHandler>(ref _Elapsed, NewDelegate, AssumedValue);
                }
                while (SubscribedDelegate != AssumedValue);
            }
            // Same retry loop as add, using Delegate.Remove in place of Combine.
            remove
            {
                ElapsedEventHandler SubscribedDelegate = _Elapsed;
                ElapsedEventHandler AssumedValue;

                do
                {
                    AssumedValue = SubscribedDelegate;
                    ElapsedEventHandler NewDelegate = (ElapsedEventHandler)Delegate.Remove(AssumedValue, value);
                    SubscribedDelegate = Interlocked.CompareExchange<ElapsedEventHandler>(ref _Elapsed, NewDelegate, AssumedValue);
                }
                while (SubscribedDelegate != AssumedValue);
            }
        }
        
        #region Constructor
        public RenderControllerTimer(DateTimeFrames DateTimeToRun)
            : this(DateTimeToRun, false) { }

        public RenderControllerTimer(DateTimeFrames DateTimeToRun, bool useWindows) : base()
        {
            this.DateTimeToRun = DateTimeToRun;
            this._mustReleaseEvent = false;
            
            //if we aren't using the windows timer
            //we have to check to see if the t2timer
            //has been enabled from the autran .ini
            //only use the windows timer in the case
            //that there is no TSII timer.            
            if (useWindows || !Config.RenderTsiiTimers || (!TSIIBoard.Instance.Valid))
            {
                // The SingleFireTimer gets DateTimeToRun converted with ToLocalTime, and its
                // elapse goes through Fire.
                _WindowsTimer = new SingleFireTimer(DateTimeToRun.DateTime.ToLocalTime());
                _WindowsTimer.Elapsed += new ElapsedEventHandler(WindowsTimer_Elapsed);
            }
        }
        #endregion

        #region Methods
        #region Public Methods
		public override string ToString() {
			return "RenderControllerTimer(" + this.DateTimeToRun + ")";
		}
        
        public void Start()
        {
            if (_WindowsTimer != null)
            {
                _WindowsTimer.Start();
            }
            else
            {
                // The board receives this instance along with the time, and Stop passes the same
                // pair to CancelCallback.
                TSIIBoard.Instance.ScheduleCallback(DateTimeToRun, this);
            }
        }
        
        public void Stop()
        {
            if (_WindowsTimer != null)
            {
                _WindowsTimer.Stop();
            }
            else
            {
                TSIIBoard.Instance.CancelCallback(DateTimeToRun, this);
            }
        }
        
        /// <summary>
        /// Invokes every subscribed handler with this timer as sender and null event args, so
        /// handlers must not read the args.
        /// </summary>
        public void Fire()
        {
            _Elapsed(this, null);
        }
        #endregion Public Methods
        #region Private Methods
        private void WindowsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Fire();
        }
        #endregion
        #endregion

        #region Properties
        public ManualResetEvent Event
        {
            get { return _Event; }
            set { _Event = value; }
        }

        //Indicates whether the method needs to release the event when it is
        //finished. This is faster than deleting the object and recreating it.
        public bool MustReleaseEvent
        {
            get { return _mustReleaseEvent; }
            set { _mustReleaseEvent = value; }
        }
        #endregion
    }
}
