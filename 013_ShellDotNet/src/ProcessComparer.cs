using System.Collections.Generic;
using System.Diagnostics;

namespace ShellDotNet
{
    /// <summary>
    /// Two snapshots' Process objects are the same process when their ids are.
    /// </summary>
    public class ProcessComparer : IEqualityComparer<Process>
    {
        public bool Equals(Process x, Process y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Process obj)
        {
            return obj.Id;
        }
    }
}
