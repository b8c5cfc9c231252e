/*
 * Runs states and transitions kept in a TransitionTable keyed by state and trigger. A trigger
 * found in the table exits the current state, runs the transition's action if it has one, then
 * enters the final state, raising Pre and Post events around each step. A trigger not found raises
 * NoTransition and changes nothing. The same table and events can drive another IStateful object
 * in place of the machine's own state.
 */
using System;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.StateMachine
{
    public class StateMachine : IStateful
    {
        private TransitionTable transitionTable = new TransitionTable();

        #region Delegate Declarations

        ///<summary>Events that any logger side should be subscribed to</summary>
        public event Action<State> PreEnter;
        public event Action<State> PostEnter;

        public event Action<State> PreTransition;
        public event Action<State> PostTransition;

        public event Action<State> PreExit;
        public event Action<State> PostExit;

        public event EventHandler<TransitionEventArgs> NoTransition;
        #endregion

        public StateMachine()
        {
        }

        public TransitionTable Transitions
        {
            get
            {
                return this.transitionTable;
            }
            set
            {
                this.transitionTable = value;
            }
        }

        // StateMachine needs to manage the current state.
        private State currentState = null;

        public State CurrentState
        {
            get
            {
                return this.currentState;
            }
            set
            {
                // Assigning a state exits the old one first; assigning null only exits, and
                // assigning the current state again exits and re-enters it.
                if (this.currentState != null)
                {
                    this.ExitCurrentState(this.currentState, this);
                }

                if (value != null)
                {
                    this.EnterNewState(value, this);
                }
            }
        }

        ///<summary> Process a state trigger </summary>
        public void ProcessEvent(string trigger)
        {
            State initialState = this.CurrentState;
            this.ProcessEvent(initialState, trigger, this);
        }

        ///<summary> Process a state trigger on seperate state and state machine</summary>
        public void ProcessEvent(string trigger, IStateful obj)
        {
            // Uses this machine's table and events, but reads and updates the given object's
            // state.
            State initialState = obj.CurrentState;
            this.ProcessEvent(initialState, trigger, obj);
        }

        private void ProcessEvent(State initialState, string trigger, IStateful obj)
        {
            int key = Transition.GetHashCode(initialState, trigger);

            // For an unmatched trigger the event reports the initial state as the final one, and
            // neither Exit nor Enter runs.
            if (!this.transitionTable.Contains(key))
            {
                if (NoTransition != null)
                {
                    NoTransition(this, new TransitionEventArgs(obj, initialState, trigger, initialState));
                }
                return;
            }

            // Order matters: the action runs after Exit has cleared the current state and before
            // Enter sets the new one.
            this.ExitCurrentState(initialState, obj);
            Transition elem = this.transitionTable[key];
            this.ExecuteTransitionAction(elem, new TransitionEventArgs(obj, initialState, trigger, elem.FinalState));
            this.EnterNewState(elem.FinalState, obj);
        }

        private void ExitCurrentState(State initialState, IStateful obj)
        {
            if (PreExit != null)
            {
                PreExit(initialState);
            }

            initialState.Exit();
            // For its own state the machine writes the field directly, since going through the
            // CurrentState setter would call back into this method and recurse.
            if (obj == this)
            {
                this.currentState = null;
            }
            else
            {
                obj.CurrentState = null;
            }
            if (PostExit != null)
            {
                PostExit(initialState);
            }
        }
        private void ExecuteTransitionAction(Transition elem, TransitionEventArgs e)
        {
            if (elem.TransitionAction == null)
            {
                // PreTransition and PostTransition fire only for transitions that have an action.
                return;
            }

            if (PreTransition != null)
            {
                PreTransition(elem.FinalState);
            }

            elem.TransitionAction(elem.FinalState, e);
            if (PostTransition != null)
            {
                PostTransition(elem.FinalState);
            }
        }
        private void EnterNewState(State newState, IStateful obj)
        {
            if (PreEnter != null)
            {
                PreEnter(newState);
            }

            newState.Enter();

            // Another object receives the new state through its own CurrentState setter.
            if (obj == this)
            {
                this.currentState = newState;
            }
            else
            {
                obj.CurrentState = newState;
            }

            if (PostEnter != null)
            {
                PostEnter(newState);
            }

        }
    }
}
