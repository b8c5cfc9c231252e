/*
 * Represents a named state that tells subscribers when it is entered or left. Callers invoke Enter
 * and Exit, which raise the matching event with the state as sender and null arguments.
 */
using System;

namespace SELREFEN.Util.StateMachine
{
    using EventHandler = System.EventHandler;

    public class State
    {
        private readonly string name;

        public string Name
        {
            get { return this.name; }
        }

        public State(string name)
        {
            this.name = name;
        }

        public event EventHandler EnterEvent;
        public event EventHandler ExitEvent;

        public void Enter()
        {
            // The delegate is read into a local once, so the null check and the call use the same
            // subscriber list even if a handler is removed in between.
            EventHandler handler = EnterEvent;
            if (handler != null)
            {
                handler(this, null);
            }
        }

        public void Exit()
        {
            EventHandler handler = ExitEvent;
            if (handler != null)
            {
                handler(this, null);
            }
        }
    }
}
