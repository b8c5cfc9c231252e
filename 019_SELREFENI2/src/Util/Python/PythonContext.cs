/*
 * Holds named arguments for launching a Python script in a string-keyed dictionary, read by key
 * through the indexer and replaceable through Props.
 */
using System.Collections.Generic;

namespace SELREFEN.I2.Util.Python
{
    /// <summary>
    /// Helper class to encapsulate arguments needed to launch python script.
    /// </summary>
    public class PythonContext
    {
        private IDictionary<string, object> props = null;
        public PythonContext() { }
        
        public PythonContext(IDictionary<string, object> props) {
            this.props = props;
        }

        /// <summary>
        /// Reads straight from props, so with the parameterless constructor a Props assignment must
        /// come first; until then props is null.
        /// </summary>
        public object this[string key] {
            get {
                return props[key];
            }
        }

        public IDictionary<string, object> Props {
            get { return props; }
            set { props = value; }
        }
    }
}
