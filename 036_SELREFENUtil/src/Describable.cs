/*
 * Holds a public name and description plus a details string that only subclasses can set. Deriving
 * from MarshalByRefObject lets instances be used by reference across application domains.
 */
using System;

namespace SELREFEN.Util
{
    public class Describable : MarshalByRefObject, IDescribable
    {
        // IDescribable    
        private String name;
        private String description;
        private String details;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String Details
        {
            // Read-only from outside; subclasses set it through either SetDetails overload.
            get { return details; }
        }

        protected void SetDetails(String details)
        {
            this.details = details;
        }

        protected void SetDetails(String format, params object[] args)
        {
            details = String.Format(format, args);
        }
    }
}
