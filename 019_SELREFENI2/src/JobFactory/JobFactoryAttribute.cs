using System;

namespace SELREFEN.I2.JobFactory
{
    /// <summary>
    /// Names the work request that runs a job class or a static job method, and the queue it runs
    /// on. A job may answer to several work requests.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class JobFactoryAttribute : Attribute
    {
        public JobFactoryAttribute(string jobName, JobQueue jobQueue)
        {
            JobName = jobName;
            JobQueue = jobQueue;
        }

        public string JobName { get; private set; }

        public JobQueue JobQueue { get; private set; }
    }

    /// <summary>
    /// Who may see the job in the job lists (see JobSecurityLevel) and whether it is listed at all.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class JobFactorySecurityAttribute : Attribute
    {
        public JobFactorySecurityAttribute(JobSecurityLevel security)
        {
            Security = security;
            AppearsOnWebPage = true;
        }

        public JobSecurityLevel Security { get; private set; }

        public bool AppearsOnWebPage { get; set; }
    }

    /// <summary>
    /// Describes a parameter of a job method: its summary and the value it takes when the work
    /// request does not give it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public class JobFuncParameterAttribute : Attribute
    {
        public JobFuncParameterAttribute(string summary, object defaultValue) : this(summary, defaultValue, false)
        {
        }

        public JobFuncParameterAttribute(string summary, object defaultValue, bool hidden)
        {
            Summary = summary;
            DefaultValue = defaultValue;
            Hidden = hidden;
        }

        public string Summary { get; private set; }

        public object DefaultValue { get; private set; }

        /// <summary>
        /// The parameter is filled in by the system that sends the request, not by a person.
        /// </summary>
        public bool Hidden { get; private set; }

        /// <summary>
        /// How a page asks for the value: "SELECT:text=value;..." or "SELECTFILE:dirs:filters:dir".
        /// </summary>
        public string InputMethod { get; set; }
    }
}
