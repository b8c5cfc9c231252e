/*
 * Marks one method per declaration with a description and optional details text; derived overrides
 * inherit the mark, and both texts can be changed after construction through their properties.
 */
using System;

namespace SELREFEN.Util.Configuration {
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited =true)]
	public class CfgInstanceProviderAttribute:Attribute {
		
		#region Constructors
		/// <summary>
		/// Chains to the two-argument constructor, so Details starts as null.
		/// </summary>
		public CfgInstanceProviderAttribute(string description) : this(description, null) {
		}
		
		public CfgInstanceProviderAttribute(string description, string details) {
			this.desc = description;
			this.details = details;
		}
		#endregion
		
		#region Public properties
		public string Description { get { return desc;} set { desc = value;}}
		public string Details { get {return details;} set{ details = value;}}
		#endregion

		#region Private fields
		private string desc;
		private string details;
		#endregion

	}
}
