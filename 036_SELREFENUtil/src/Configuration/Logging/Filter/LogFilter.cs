/*
 * Describes log filters as XML-serializable settings objects; each subclass turns its settings
 * into a runtime ILogFilter through Make, and the XmlInclude list lets XmlSerializer accept the
 * listed subclasses where a LogFilter is expected.
 */
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Configuration;

using SELREFEN.Util.Logging.Filter;
using SELREFEN.Util.Configuration;

namespace SELREFEN.Util.Configuration.Logging.Filter
{
    /// <summary>
    /// A basic abstract factory for Log Filters ( that is, ILogFilter instances )
    /// </summary>
    [XmlInclude(typeof(CompositeLogFilter))]
    [XmlInclude(typeof(RegexLogFilter))]
    [XmlInclude(typeof(StringMatchLogFilter))]
    public abstract class LogFilter
    {
        [Description("Invert the result of the filter") ]
        [XmlAttribute] public bool Not;

        public abstract ILogFilter Make();
    }

    [Description( "Regular Expression Log Filter.")]
    public class RegexLogFilter : LogFilter
    {
        /// <summary>
        /// Defaults to case-insensitive, single-line matching, where a dot also matches newlines.
        /// </summary>
        [Description("Regular Expression Options (SingleLine|IgnoreCase:DEFAULT") ]
        public RegexOptions RegexOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        [ XmlElement( "RegEx"), Description( "Regular Expression.") ]
        public string RegexPattern;


        public override ILogFilter Make()
        {
            // A new Regex is built on each call, so a null or invalid RegexPattern throws here
            // rather than when the configuration loads.
            return new SELREFEN.Util.Logging.Filter.RegexLogFilter( 
                    new Regex( RegexPattern, RegexOptions),
                    Not = this.Not);
        }
    }
}
