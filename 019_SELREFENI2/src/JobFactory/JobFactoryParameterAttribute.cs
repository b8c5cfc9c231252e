/*
 * Marks a property as a job factory parameter and carries a summary string. The attribute may be
 * used once per property and is inherited; the parameterless constructor gives an empty summary.
 */
using System;

namespace SELREFEN.I2.JobFactory
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class JobFactoryParameterAttribute : System.Attribute
    {
        private string summary;
        public JobFactoryParameterAttribute() : this("")
        {
        }
        public JobFactoryParameterAttribute(string summary)
        {
            this.summary = summary;
        }

        public string Summary
        {
            get
            {
                return summary;
            }
        }
    }
}
