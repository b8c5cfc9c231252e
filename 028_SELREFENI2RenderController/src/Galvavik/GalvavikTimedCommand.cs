/*
 * Pairs a command string with a DateTimeFrames execution time and an optional id. The time and
 * command are fixed at construction; only the id can be changed afterwards.
 */
namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// Basic container for all Galvavik commands that must be executed.
    /// Commands are sorted by time.
    /// </summary>
    public class GalvavikTimedCommand
    {
        private string id;
        private readonly SELREFEN.Util.DateTimeFrames executeTime;
        private readonly string cmd;

        public GalvavikTimedCommand( SELREFEN.Util.DateTimeFrames time, string cmd )
        {
            id = null;
            this.executeTime = time;
            this.cmd = cmd;
        }

        public GalvavikTimedCommand(string id, SELREFEN.Util.DateTimeFrames time, string cmd)
        {
            this.id = id;
            this.executeTime = time;
            this.cmd = cmd;
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public SELREFEN.Util.DateTimeFrames ExecuteTime { get { return executeTime; } }
        public string Cmd { get { return cmd; } }

        public override string ToString()
        {
            // A null id concatenates as an empty string, so such a command prints with a leading
            // space before its time.
            return id + " " + executeTime.ToString() + " : " + cmd;
        }
    }
}
