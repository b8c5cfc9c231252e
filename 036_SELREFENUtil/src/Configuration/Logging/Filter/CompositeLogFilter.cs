/*
 * Configuration-side composite filter that deserializes from XML as a list of child filter
 * configurations (regex, string-match or nested composite) plus an operation attribute, and builds
 * the matching runtime composite filter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using SELREFEN.Util.Logging.Filter;

namespace SELREFEN.Util.Configuration.Logging.Filter
{
    [Description("Composable log Filter.")]
    public class CompositeLogFilter : LogFilter
    {
        [Description("Filters to be applied to log content.")]
        [XmlArrayItem(typeof(RegexLogFilter))]
        [XmlArrayItem(typeof(StringMatchLogFilter))]
        [XmlArrayItem(typeof(CompositeLogFilter))]
        public List<LogFilter> Filters = new List<LogFilter>();

        [Description("Operation to be performed between filters.")]
        [XmlAttribute("Op")]
        public SELREFEN.Util.Logging.Filter.CompositeLogFilter.OperationType Operation = SELREFEN.Util.Logging.Filter.CompositeLogFilter.OperationType.Or;

        public override ILogFilter Make()
        {
            // Each child builds its own runtime filter, so nested composites recurse down to their
            // leaves; an empty list yields a composite with no children.
            var runtimeFilters = Filters.Select(f => f.Make()).ToList();

            return new SELREFEN.Util.Logging.Filter.CompositeLogFilter()
                       {
                           Filters = runtimeFilters,
                           Operation = Operation,
                           Not = Not
                       };
        }
    }
}
