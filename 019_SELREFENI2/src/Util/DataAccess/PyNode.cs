/*
 * Stores the settings of one IDataViewNode: its XML attributes, name, code, a script, the script's
 * name/value parameters and the function call used to evaluate it. It only holds values and does
 * not read or run the script.
 */
using System.Collections.Generic;
using System.Xml;

namespace SELREFEN.I2.Util.DataAccess
{
	public class PyNode : IDataViewNode
	{
        private XmlAttributeCollection attributes;
		private string name;
		private string code;
        private string script;
        /// <summary>
        /// This default is used unless a caller sets another; the value includes the call
        /// parentheses.
        /// </summary>
        private string evaluateFunctionName = "Result()";
        /// <summary>
        /// Starts as an empty list so callers can add parameters at once. The setter can still
        /// replace it, including with null.
        /// </summary>
        private List<KeyValuePair<string, string>> scriptParams = new List<KeyValuePair<string, string>>();

		public PyNode()
		{
		}

        public XmlAttributeCollection Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }


		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Code
		{
			get { return code; }
			set { code = value; }
		}

        public string Script
        {
            get { return script; }
            set { script = value; }
        }

        public List<KeyValuePair<string,string>> ScriptParams
        {
            get { return scriptParams; }
            set { scriptParams = value; }
        }

        public string EvaluateFunctionName
        {
            get { return evaluateFunctionName; }
            set { evaluateFunctionName = value; }
        }
    }
}
