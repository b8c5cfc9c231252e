/*
 * Attribute that tags a class or method with a display name, a summary and a JobCategory. A target
 * can carry at most one, and subclasses or overrides do not inherit it. The two-argument form sets
 * the category to JobCategory.Undefined, and all three values are fixed once the attribute is
 * constructed.
 */
using System;

namespace SELREFEN.I2.JobFactory {
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method,
					 AllowMultiple = false,
					 Inherited = false)]
	public class JobFactorySummaryAttribute : Attribute {
		private string displayName;
		private string summary;
		private JobCategory jobCategory;

		public JobFactorySummaryAttribute(string displayName, string summary) :
			this(displayName, summary, JobCategory.Undefined) {
		}

		public JobFactorySummaryAttribute(string displayName, string summary, JobCategory jobCategory) {
			this.displayName = displayName;
			this.summary = summary;
			this.jobCategory = jobCategory;
		}

		public string DisplayName {
			get {
				return displayName;
			}
		}

		public string Summary {
			get {
				return summary;
			}
		}

		public JobCategory JobCategory {
			get {
				return jobCategory;
			}
		}
    }
}
