/*
 * Contract for a runnable unit with a settable process state and location.
 */
namespace SELREFEN.SE.Util
{
    public interface IRunner
    {
        SETools.ProcessChangeStates State { get; set; }

        void Run();

        string Location { get; set; }
    }
}
