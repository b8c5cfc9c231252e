/*
 * Holds a named job request with two string dictionaries, and renders it as text shaped like a
 * call.
 */
using System.Collections.Generic;
using System.Text;

namespace SELREFEN.Util.JobProcessor
{
    public class WorkRequest
    {
        public WorkRequest()
        {
            this.Parameters = new Dictionary<string, string>();
            this.PropertyBag = new Dictionary<string, string>();
        }

        public string JobName { get; set; }

        public bool IsParallel { get; set; }

        public Dictionary<string, string> Parameters { get; private set; }

        public Dictionary<string, string> PropertyBag { get; private set; }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append(JobName);
            buffer.Append('(');
            foreach (KeyValuePair<string, string> pair in this.Parameters)
            {
                buffer.AppendFormat("{0}={1},", pair.Key, pair.Value);
            }
            // Drops the trailing comma: JobName Copy with parameters a=1 then b=2 gives
            // Copy(a=1,b=2), and with no parameters Copy(). IsParallel and PropertyBag are left
            // out.
            if (this.Parameters.Count > 0) buffer.Remove(buffer.Length - 1, 1);
            buffer.Append(')');

            return buffer.ToString();
        }
    }
}
