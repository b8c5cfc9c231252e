/*
 * Mutable record pairing a queue name with a job and string parameters; the parameterless
 * constructor leaves the queue name empty and the job null.
 */
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor {
    public sealed class JobSpecification {

        public JobSpecification() : this( string.Empty, null ) {
        }

        public JobSpecification( string queue, IJob job ) {
            JobQueue = queue;
            Job = job;
            // Parameters starts as an empty dictionary, so entries can be added at once unless the
            // setter replaces it.
            Parameters = new Dictionary<string, string>(); 
        }

        public string JobQueue {
            get;
            set;
        }

        public IJob Job {
            get;
            set;
        }

        public Dictionary<string, string> Parameters {
            get;
            set;
        }
    }
}
