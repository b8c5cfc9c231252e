/*
 * Stores state-machine transitions keyed by each transition's hash code. Adding a second
 * transition with the same key throws ArgumentException.
 */
using System;
using System.Collections.ObjectModel;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util.StateMachine
{
    public class TransitionTable : KeyedCollection<int, Transition>
    {
        protected override int GetKeyForItem(Transition item)
        {
            return item.GetHashCode();
        }

        public void Add(State initialState, string trigger, State finalState,
                        EventHandler<TransitionEventArgs> action)
        {
            Add(new Transition(initialState, trigger, finalState, action));
        }

        public void Remove(State initialState, string trigger)
        {
            // This finds the entry only if the static overload yields the same value as the
            // transition's own GetHashCode.
            int key = Transition.GetHashCode(initialState, trigger);
            Remove(key);
        }
    }
}
