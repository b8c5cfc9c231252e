/*
 * Attribute allowed once per method and inherited by overrides; it carries one Type, set by the
 * constructor and replaceable through Type.
 */
using System;

namespace SELREFEN.Util.Configuration {
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class CfgRootTypeAttribute : Attribute {
        public CfgRootTypeAttribute(Type type) {
            this.type = type;
        }

        Type type;
        public Type Type {
            get {
                return type;
            }
            set {
                type = value;
            }
        }
    }
}
