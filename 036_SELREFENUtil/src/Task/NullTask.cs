/*
 * A task with no work: Start and Stop call the base implementation and then signal start or stop
 * at once.
 */
namespace SELREFEN.Util.Task
{
    public class NullTask : AbstractTask
    {
    	public NullTask(){
    		this.SetDetails("NullTask()");
    	}
    	
        public override void Start()
        {
            base.Start();
            this.SignalStart();
        }
        public override void Stop()
        {
            base.Stop();
            this.SignalStop();
        }
    }
}
