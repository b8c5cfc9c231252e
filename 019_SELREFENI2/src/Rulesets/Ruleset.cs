/*
 * Add builds the rule list, and Evaluate returns the result of the first rule whose condition
 * holds. Globals added before any conditional rule are dropped, because only such a rule creates
 * the Python runner. Each Evaluate call makes a new module from the default globals and puts the
 * data documents in it.
 */
using System.Collections.Generic;
using System.Xml;
using Microsoft.Scripting.Hosting;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.Python;
using SELREFEN.Util;

namespace SELREFEN.I2.Rulesets
{
    /// <summary>
    /// The rules of one rule set in document order, each a Python condition (null: always true)
    /// with its result. The Python engine is made only when some rule has a condition.
    /// </summary>
    internal class Ruleset<T> : Disposable, IRuleset<T>
    {
        private readonly List<KeyValuePair<string, T>> rules = new List<KeyValuePair<string, T>>();
        private PythonRunner python;

        public void Add(string condition, T result)
        {
            // Making the runner here means that any rule with a condition guarantees python is
            // non-null by the time Evaluate reaches that rule.
            if (!string.IsNullOrWhiteSpace(condition) && python == null)
            {
                python = new PythonRunner();
            }
            rules.Add(new KeyValuePair<string, T>(string.IsNullOrWhiteSpace(condition) ? null : condition.Trim(), result));
        }

        public void AddDefaultModuleGlobal(string name, object value)
        {
            if (python != null)
            {
                python.AddDefaultModuleGlobal(name, value);
            }
        }

        public T Evaluate(IDictionary<string, XmlDocument> data)
        {
            ScriptScope module = null;
            if (python != null)
            {
                module = python.CreateModule("", python.DefaultGlobals, false);
                foreach (KeyValuePair<string, XmlDocument> d in data)
                {
                    module.SetVariable(d.Key, d.Value);
                }
            }

            foreach (KeyValuePair<string, T> rule in rules)
            {
                // A null key is an unconditional rule and matches before python is touched; the
                // newline stops a trailing Python comment from hiding the closing parenthesis.
                if (rule.Key == null || python.EvaluateAs<bool>("bool(" + rule.Key + "\n)", module))
                {
                    return rule.Value;
                }
            }
            // When no rule matches, the result is default(T), which is null for a reference
            // result.
            return default(T);
        }

        protected override void DisposeManaged()
        {
            if (python != null)
            {
                python.Dispose();
            }
        }
    }
}
