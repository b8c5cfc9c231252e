/*
 * Contains two classes. The first is a runtime log filter that tests an entry's full XML text
 * against MatchString, checking whether the text starts with it, ends with it or contains it, with
 * optional negation. The second is an XML-serializable configuration class whose Make builds that
 * runtime filter. The runtime filter rebuilds its predicate whenever Method or Not is set, so Pass
 * only has to invoke it.
 */
using System;
using System.Xml;

namespace SELREFEN.Util.Logging.Filter
{
	public class StringMatchLogFilter : ILogFilter
	{
		bool not;
		
		public enum ComparisonMethod {StartsWith, Contains, EndsWith};
		public StringComparison ComparisonType = StringComparison.InvariantCulture;
		ComparisonMethod method;
		delegate bool passMethodHandler(XmlDocument xdoc);
		passMethodHandler passMethod;
		
		public StringMatchLogFilter()
		{
			// Setting Method here builds the predicate, so passMethod is never null when Pass is
			// called.
			Method = ComparisonMethod.StartsWith;
		}
		
		public bool Pass(XmlDocument doc){
			return passMethod(doc);
		}
		
		/// <summary>
		/// The lambdas read MatchString and ComparisonType when Pass runs, so later changes to them
		/// take effect without a rebuild; only Method and Not trigger one. A null MatchString makes
		/// Pass throw ArgumentNullException.
		/// </summary>
		protected void SetOperation(){
			switch(Method){
				case ComparisonMethod.StartsWith:
					if(Not){
						passMethod = (doc) => !doc.OuterXml.StartsWith(MatchString, ComparisonType);
					}else{
						passMethod = (doc) => doc.OuterXml.StartsWith(MatchString, ComparisonType);
					}
					break;
				case ComparisonMethod.EndsWith:
					if(Not){
						passMethod = (doc) => !doc.OuterXml.EndsWith(MatchString, ComparisonType);
					}else{
						passMethod = (doc) => doc.OuterXml.EndsWith(MatchString, ComparisonType);
					}
					break;
				case ComparisonMethod.Contains:
				default: // Contains
					if(Not){
						passMethod = (doc) => doc.OuterXml.IndexOf(MatchString, ComparisonType) < 0;
					}else{
						passMethod = (doc) => doc.OuterXml.IndexOf(MatchString, ComparisonType) >= 0;
					}
					break;
			}
		}
		
		public bool Not {
			get { return not; } 
			set { not = value; SetOperation();}
		}
		public string MatchString { get; set; }
		public ComparisonMethod Method
		{
			get { return method; } 
			set { method = value; SetOperation();}
		}
	}
}

namespace SELREFEN.Util.Configuration.Logging.Filter
{
	[System.ComponentModel.Description("Filters via a string match.")]	
	public class StringMatchLogFilter : LogFilter
	{
		[System.ComponentModel.Description("String that must be contained in log content to pass filter.")]
		public string MatchString;

		[System.ComponentModel.Description("Method of string comparison (StartsWith:DEFAULT, Contains, EndsWith)")]
		[System.Xml.Serialization.XmlAttribute("Method")]
		public SELREFEN.Util.Logging.Filter.StringMatchLogFilter.ComparisonMethod ComparisonMethod;

		/// <summary>
		/// This default differs from the runtime filter's InvariantCulture; Make copies it over, so
		/// configured filters ignore case unless told otherwise.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("StringComparison")]
		[System.ComponentModel.Description("Type of string comparison (InvariantCultureIgnoreCase:DEFAULT)")]
		public StringComparison ComparisonType = StringComparison.InvariantCultureIgnoreCase;
		
		/// <summary>
		/// The initializer assigns in order; Method and then Not each rebuild the predicate, and
		/// the last rebuild sees both final values.
		/// </summary>
		public override SELREFEN.Util.Logging.Filter.ILogFilter Make(){
			return new SELREFEN.Util.Logging.Filter.StringMatchLogFilter() { 
				ComparisonType=this.ComparisonType,
				MatchString=this.MatchString,
				Method=this.ComparisonMethod,
				Not=this.Not
			};
		}
	}
	
}
