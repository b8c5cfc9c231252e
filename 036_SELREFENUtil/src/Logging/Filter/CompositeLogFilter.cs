using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SELREFEN.Util.Logging.Filter
{
    /// <summary>
    /// Combines filters: with And an entry passes when every filter passes it, with Or when one
    /// does; Not inverts the result. No filters at all pass every entry.
    /// </summary>
    public class CompositeLogFilter : ILogFilter
    {
        public enum OperationType { And, Or }

        public CompositeLogFilter()
        {
            Filters = new List<ILogFilter>();
            Operation = OperationType.Or;
        }

        public List<ILogFilter> Filters { get; set; }

        public OperationType Operation { get; set; }

        public bool Not { get; set; }

        public bool Pass(XmlDocument doc)
        {
            bool pass = Filters.Count == 0
                || (Operation == OperationType.And ? Filters.All(f => f.Pass(doc)) : Filters.Any(f => f.Pass(doc)));
            return Not ^ pass;
        }
    }
}
