/*
 * Base for named data references that have a key and an optional template, holding a string
 * key/value table and a link to the parent scene. A non-empty template marks the reference as a
 * template and makes its name unique per key. The copy constructor duplicates the table but leaves
 * the parent scene unset.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
    public abstract class DataReference : ICloneable
    {
        private string name;
        private string type;
        private string key;
        private string template;
        private bool isTemplate = false;
        private Scene parentScene;
        private Dictionary<string, string> dataTable = new Dictionary<string, string>();
        
        public DataReference(string name, string type, string key, string template)
        {
            this.name = name;
            this.type = type;
            this.key = key;
            // For example, name "Obs" and key "K1" with a template give the name "Obs.K1"; with a
            // null or empty template the name stays as passed and IsTemplate is false.
            if (!String.IsNullOrEmpty(template))
            {
                this.template = template;
                this.isTemplate = true;
                this.name = String.Format("{0}.{1}", name, key);
            } 
        }
        
        public DataReference (DataReference dr)
        {
            this.name = dr.name;
            this.type = dr.type;
            this.key = dr.key;
            this.template = dr.template;
            this.isTemplate = dr.isTemplate;
            // A new dictionary, so adding to the copy does not change the original's table.
            this.dataTable = new Dictionary<string, string>(dr.dataTable);
        }
        
        public string Name 
        {
            get { return this.name; }
        }
        public string Type 
        {
            get { return this.type; }
        }
        public string Key
        {
            get { return this.key; }
        }
        public string Template
        {
            get { return this.template; }
        }
        public bool IsTemplate
        {
            get { return this.isTemplate; }
        }
        public IDictionary<string, string> DataTable
        {
            get { return this.dataTable; }
        }

        public Scene ParentScene {
            get { return this.parentScene; }
            set { this.parentScene = value; }
        }

        /// <summary>
        /// Requires ParentScene to be set first.
        /// </summary>
        public ulong ConnectionSessionId {
            get { return this.parentScene.ConnectionSessionId; }
        }

        /// <summary>
        /// Adds or overwrites, so a repeated key keeps the last value.
        /// </summary>
        public virtual void AddDataElement(string key, string value)
        {
            dataTable[key] = value;
        }
        public abstract object Clone();
    }
}
