/*
 * Contract for deciding whether a log document passes, with a Not flag.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SELREFEN.Util.Logging.Filter
{
    public interface ILogFilter
    {
        bool Not { get; set; }
        bool Pass(XmlDocument doc);
    }
}
