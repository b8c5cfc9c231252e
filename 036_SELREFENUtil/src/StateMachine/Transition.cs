using System;

namespace SELREFEN.Util.StateMachine
{

	/// <summary>
	/// An implicit transition on an event.  (Not necessarily an explicit transition on the same event!)
	/// </summary>
	public struct Transition
	{

		public readonly State InitialState;
		public readonly string Trigger;
		public readonly State FinalState;
		public readonly EventHandler<TransitionEventArgs> TransitionAction;

		public Transition(State initialState, string trigger, State finalState, EventHandler<TransitionEventArgs> action)
		{
			InitialState = initialState;
			Trigger = trigger;
			FinalState = finalState;
			TransitionAction = action;
		}

		public override int GetHashCode()
		{
			// Only the initial state's name and the trigger are hashed. Transitions that differ
			// only in final state or action share a hash, for example "Idle" plus "Go" hashes
			// "IdleGo".
			return GetHashCode(InitialState, Trigger);
		}

		public static int GetHashCode(State initialState, string trigger)
		{
			return string.Format("{0}{1}", initialState.Name, trigger).GetHashCode();
		}

	}
}
