/*
 * Turns the static SystemEvents.SessionSwitch notification into per-form events: the constructor
 * subscribes, OnSessionSwitch reacts only to the lock and unlock reasons and ignores every other
 * reason, and Dispose unsubscribes.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ShellLib
{
    /// <summary>
    /// A shell's form that raises SessionLocked and SessionUnlocked when the user's session is
    /// locked and unlocked (Windows' session switch; elsewhere it never comes).
    /// </summary>
    public class ShellFormBase : Form
    {
        public event EventHandler SessionLocked;
        public event EventHandler SessionUnlocked;

        public ShellFormBase()
        {
            // The static event keeps a reference to this form through the handler, so the form
            // stays reachable until Dispose removes the handler.
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                OnSessionLock();
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                OnSessionUnlock();
            }
        }

        /// <summary>
        /// Virtual so a subclass can react to locking directly; an override that does not call the
        /// base method stops SessionLocked from being raised.
        /// </summary>
        protected virtual void OnSessionLock()
        {
            if (SessionLocked != null)
            {
                SessionLocked(this, EventArgs.Empty);
            }
        }

        protected virtual void OnSessionUnlock()
        {
            if (SessionUnlocked != null)
            {
                SessionUnlocked(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            base.Dispose(disposing);
        }
    }
}
