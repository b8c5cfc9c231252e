/*
 * Exposes the executioner's job processor over WCF. Each request string is logged and passed to
 * the processor: ExecuteAsync only enqueues it, while Execute blocks until the job has been
 * processed.
 */
using SELREFEN.Util.JobProcessor;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Executioner.WCF
{
    public class ExecutionerWCFService : IExecutioner
    {
        public void ExecuteAsync(string workRequest)
        {
            Log.Debug("Executioner.ExecuteAsync(\"{0}\")", workRequest);
            ExecutionerApp.Instance.Processor.EnqueueJob(workRequest);
        }


        public void Execute(string workRequest)
        {
            Log.Debug(@"Executioner.Execute(""{0}"")", workRequest);
            ExecutionerApp.Instance.Processor.EnqueueJobAndWait(workRequest);
        }
    }


}
