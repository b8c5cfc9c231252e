using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SELREFEN.Util.JobProcessor.Jobs
{
    /// <summary>
    /// Base of the jobs: a name, the attributes shown in queue listings and the dispose pattern.
    /// Init and Run do nothing here; subclasses call them first.
    /// </summary>
    public abstract class AbstractJob : Disposable, IJob
    {
        private readonly List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();

        protected AbstractJob()
        {
            Name = GetType().Name;
        }

        public string Name { get; set; }

        public IEnumerable<KeyValuePair<string, string>> Attributes
        {
            get { lock (attributes) { return attributes.ToList(); } }
        }

        /// <summary>
        /// Setting an attribute again replaces its value and keeps its place.
        /// </summary>
        protected void SetAttribute(string name, object value)
        {
            string text = value == null ? null : value.ToString();
            lock (attributes)
            {
                int i = attributes.FindIndex(a => a.Key == name);
                if (i < 0) attributes.Add(new KeyValuePair<string, string>(name, text));
                else attributes[i] = new KeyValuePair<string, string>(name, text);
            }
        }

        public virtual void Init(JobContext context) { }

        public virtual void Run(JobContext context) { }

        /// <summary>
        /// The name followed by the attributes, e.g. "NullJob(Sleep=00:00:10)".
        /// </summary>
        public virtual string Describe()
        {
            var text = new StringBuilder(Name);
            text.Append('(');
            text.Append(string.Join(", ", Attributes.Select(a => a.Key + "=" + a.Value)));
            text.Append(')');
            return text.ToString();
        }
    }
}
