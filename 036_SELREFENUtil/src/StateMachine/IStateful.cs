/*
 * Contract for any object whose current state a StateMachine can read and set.
 */
namespace SELREFEN.Util.StateMachine
{
    public interface IStateful
    {
        State CurrentState { get; set; }
    }
}
