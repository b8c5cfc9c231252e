/*
 * Keeps registered queue-and-method entries and, on each Make call, turns every entry into a job
 * specification holding a new FuncJob for that method and its parameter definitions; the work
 * request string is not consulted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SELREFEN.Util.JobProcessor.Jobs;

namespace SELREFEN.Util.JobProcessor.JobFactories
{
    public sealed class JobFuncFactory : IJobFactory
    {
        /// <summary>
        /// Describes one parameter by name, type and dflt value, handed to FuncJob as part of the
        /// registered list.
        /// </summary>
        public class FunctionParamDef
        {
            public string name;

            public Type type;

            public object dflt;
        }

        private class JobInfo
        {
            public string queue;
            public MethodInfo minfo;
            public List<FunctionParamDef> paramDefs;
        }

        #region Fields (1)

        private readonly List<JobInfo> factories = new List<JobInfo>();

        #endregion

        #region IJobFactory Members

        public void AddClassFactory(string queue, MethodInfo minfo, List<FunctionParamDef> paramDefs)
        {
            var jinfo = new JobInfo();
            jinfo.queue = queue;
            jinfo.minfo = minfo;
            jinfo.paramDefs = paramDefs;
            factories.Add(jinfo);
        }

        public IEnumerable<JobSpecification> Make(string workRequest)
        {
            var jlist = new List<JobSpecification>(factories.Count);
            // Registration order is kept, and with no registrations the result is an empty list
            // rather than null.
            foreach (var f in factories)
            {
                var j = new JobSpecification();
                j.JobQueue = f.queue;
                j.Job = new FuncJob(f.minfo, f.paramDefs);

                jlist.Add(j);
            }
            return jlist;
        }

        #endregion
    }
}
