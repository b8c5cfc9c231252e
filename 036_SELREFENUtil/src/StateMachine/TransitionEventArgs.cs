using System;

namespace SELREFEN.Util.StateMachine
{
    /// <summary>
    /// Event argument generated on a Transition
    /// </summary>
    public class TransitionEventArgs : EventArgs
    {
        /// <summary>
        /// The object whose state was changed as result of this transition
        /// </summary>
        public readonly object StatefulObject;
        /// <summary>
        /// Initial State at transition
        /// </summary>
        public readonly State InitialState;
        /// <summary>
        /// The Trigger which caused the transition from InitialState to FinalState 
        /// </summary>
        /// <remarks>
        /// The trigger indicates the event that drove the transition.
        /// When  event is empty it indicates either an illegal transition 
        /// or the entry  action of the initial event.
        /// </remarks>
        public readonly string Trigger;
        /// <summary>
        /// State of the StatefulObject after the transition (NULL if there was not transition).
        /// </summary>
        public readonly State FinalState;

        /// <summary>
        /// for internal use
        /// </summary>
        /// <param name="term">object triggering the transition</param>
        /// <param name="initialState"></param>
        /// <param name="trigger">event whose process will cause the transition)</param>
        /// <param name="finalState"></param>
        internal TransitionEventArgs(object term, State initialState, string trigger, State finalState) : base(){
            this.StatefulObject = term;
            this.InitialState = initialState;
            this.Trigger = trigger;
            this.FinalState = finalState;

        }
    }
}
