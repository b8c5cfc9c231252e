/*
 * Fills the public properties of an object from a data source by name. Each value is converted by
 * enum parsing, by the property type's static Parse(string) method, or by plain string assignment.
 * One path pushes key/value pairs onto matching properties. The other pulls a value for each
 * property through a getter delegate, with IDataRecord and XmlNode adapters, and uses
 * PropertyMapAttribute to rename the source field or mark it required.
 */
using System;
using System.Data;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

namespace SELREFEN.Util {

	public static class PropertyLoader{

		//generic signature load methods
		public static T LoadObject<T>(T objectToLoad, ValueIterator dataSource){
			// Each key must name a public property, and pairs are applied in enumeration order, so
			// a repeated key ends with its last value.
			foreach(var de in dataSource()){
				SetValue(objectToLoad, de.Key, de.Value);
			}
			return objectToLoad;
		}

		public static T LoadObject<T>(T objectToLoad, bool checkingRequired, GetValueAction value){
			foreach (PropertyInfo pi in objectToLoad.GetType().GetProperties()){
				PropertyMapAttribute pma= PropertyMapAttribute.GetPropertyMapAttribute(pi);
				bool requiredCheck= false;
				string propertyName= pi.Name;
				if(pma!=null){
					requiredCheck= pma.Required;
					propertyName= pma.DataSourceName ?? pi.Name;  
				}
				try{
					// Any failure, whether a missing field in the getter or a failed conversion,
					// is swallowed unless the property is required and checking is on. For a
					// record, DBNull becomes an empty string, which an int Parse rejects.
					SetValue(objectToLoad, pi, value(propertyName));
				}catch{
					if(requiredCheck && checkingRequired) throw new KeyNotFoundException(
						string.Format("The field: \"{0}\" required to load type: \"{1}\" was not found in the data source.", propertyName, objectToLoad.GetType().Name)); 
				}
			}
			return objectToLoad;
		}

		public static T LoadObject<T>(T objectToLoad, GetValueAction valueGetter){
			return LoadObject(objectToLoad, true, valueGetter);
		}

		//Specific types signature load methods
		public static T LoadObject<T>(T objectToLoad, System.Data.IDataRecord data, bool checkingRequired){
			return LoadObject(objectToLoad, checkingRequired, delegate(string name){ return data[name];});
		}

		public static T LoadObject<T>(T objectToLoad, System.Data.IDataRecord data){
			return LoadObject(objectToLoad, data, true);
		}

		public static T LoadObject<T>(T objectToLoad, System.Xml.XmlNode data, bool checkingRequired){
			// A missing child element makes the indexer return null, so reading InnerText throws
			// and the catch in the getter overload handles it.
			return LoadObject(objectToLoad, checkingRequired, delegate(string name){ return data[name].InnerText;});
		}


		public static void SetValue(object objectToLoad, string propertyName, object value){
			if(objectToLoad == null || string.IsNullOrEmpty(propertyName)) return;
			PropertyInfo pi = objectToLoad.GetType().GetProperty(propertyName);
			SetValue(objectToLoad, pi, value);
		}

		public static void SetValue(object objectToLoad, PropertyInfo pi, object value){
			//to handle enumerators
			if(pi.PropertyType.IsEnum){
				pi.SetValue(objectToLoad, Enum.Parse(pi.PropertyType, value.ToString()), null);
				return;
			}
			//if object is native type
			MethodInfo parseMethod = pi.PropertyType.GetMethod("Parse", BindingFlags.Static|BindingFlags.Public, null, new Type[]{typeof(string)},null);
			if(parseMethod!= null){
				// The target object is ignored because Parse is static.
				pi.SetValue(objectToLoad, parseMethod.Invoke(objectToLoad, new object[]{value.ToString()}), null);
				return;
			}
			//if it's just an object
			pi.SetValue(objectToLoad, value.ToString(), null);
		}


		//delegates definitions
		public delegate object GetValueAction(string name);
		public delegate IEnumerable<KeyValuePair<string, object>> ValueIterator();

		//Attribute for the MapProperties
		[AttributeUsage( AttributeTargets.Property, AllowMultiple=false, Inherited=true )]
		public class PropertyMapAttribute: Attribute{
			bool required;
			string dataSourceName;

			public bool Required{
				get{return required;}
				set{required= value;}
			}

			public string DataSourceName{
				get{return dataSourceName;}
				set{dataSourceName= value;}
			}

			internal static PropertyMapAttribute GetPropertyMapAttribute(PropertyInfo pi){
				PropertyMapAttribute pma= null;
				foreach(object o in pi.GetCustomAttributes(typeof(PropertyMapAttribute), true)){
					pma= o as PropertyMapAttribute;
					break;
				}
				return pma;
			}
		}
	}
}
