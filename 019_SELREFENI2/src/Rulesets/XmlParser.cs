using System;
using System.Xml;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.Rulesets
{
    /// <summary>
    /// Reads a rule set: the Ruleset element of the document (its root or a child of it) holds
    /// DataRefs/Ref, which the caller loads and hands to Evaluate by name, and Rule elements in
    /// order. A Rule's Condition is a Python expression over those documents (a name whose data was
    /// not found is None); a Rule without a Condition always matches, as a default. The result of
    /// the first matching Rule is its child element named resultName, read by parseResult.
    /// </summary>
    public static class XmlParser
    {
        public static IRuleset<T> parseRulesetXmlDoc<T>(XmlDocument doc, string resultName, Func<XmlNode, T> parseResult)
        {
            Ruleset<T> ruleset = new Ruleset<T>();
            foreach (XmlElement rule in doc.SelectNodes("//Ruleset/Rule"))
            {
                // A matching Rule without the result element gives the default value of T.
                XmlNode result = rule.SelectSingleNode(resultName);
                ruleset.Add(rule.SelectSingleNode("Condition")?.InnerText, result == null ? default(T) : parseResult(result));
            }
            return ruleset;
        }
    }
}
