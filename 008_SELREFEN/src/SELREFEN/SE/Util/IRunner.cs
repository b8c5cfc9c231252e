/*
 * Contract for a runnable item with a location and a settable process state.
 */
using SETools;

namespace SELREFEN.SE.Util {
	public interface IRunner {
		string Location { get; set; }
		ProcessChangeStates State { get; set; }
		void Run();
	}
}
