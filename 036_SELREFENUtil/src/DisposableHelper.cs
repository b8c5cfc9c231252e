/*
 * Uses reflection to find the instance fields and properties marked with DisposableItemAttribute,
 * on a type and each of its base types. DisposeOfManagedDisposableItems builds that set and passes
 * the fields, then the properties, to a generic helper along with accessor lambdas. The helper
 * disposes each non-null value and then sets the member to null.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace SELREFEN.Util
{
	public static class DisposableHelper
	{
		/// <summary>
		/// Accepts every member, so that the attribute alone decides when it is passed as the
		/// validateType argument.
		/// </summary>
		public static bool NullValidateType(MemberInfo m){
			return true;
		}
		/// <summary>
		/// Tests the declared field or property type, not the runtime value: a field declared as
		/// object that holds a disposable instance is rejected.
		/// </summary>
		public static bool ValidateDisposableType(MemberInfo m){
			if((m.MemberType == MemberTypes.Field && typeof(IDisposable).IsAssignableFrom((m as FieldInfo).FieldType)) ||
			   (m.MemberType == MemberTypes.Property && typeof(IDisposable).IsAssignableFrom((m as PropertyInfo).PropertyType))){
				return true;
			}
			return false;
		}
		
		
		public static HashSet<MemberInfo> BuildListOfManagedDisposableItems(Type t){
			var set = new HashSet<MemberInfo>();
			return BuildListOfManagedDisposableItems(set, t, ValidateDisposableType);
		}
		public delegate bool ValidateType(MemberInfo m);
		
		/// <summary>
		/// Adds the members GetMembers returns for this level, then recurses into BaseType;
		/// recursion ends at System.Object, whose BaseType is null.
		/// </summary>
		public static HashSet<MemberInfo> BuildListOfManagedDisposableItems(HashSet<MemberInfo> set, Type t, ValidateType validateType){
			var mis = (from m in t.GetMembers(BindingFlags.Instance |
			                                 BindingFlags.Public |
			                                 BindingFlags.NonPublic |
			                                 BindingFlags.GetField |
			                                 BindingFlags.GetProperty)
			           where  m.GetCustomAttributes(typeof(DisposableItemAttribute), true).Length > 0 &&
			           validateType(m)
			           select m);
			
			foreach(var mi in mis){
				set.Add(mi);
			}
			if(t.BaseType != null){
				return BuildListOfManagedDisposableItems(set, t.BaseType, validateType);
			}
			return set;
		}
		
		public static void DisposeOfManagedDisposableItems(Object disposableObject){
			var mis = DisposableHelper.BuildListOfManagedDisposableItems(disposableObject.GetType());
			
			DisposeOfManagedDisposableItems(disposableObject, 
			                                   (from m in mis where m is FieldInfo select m as FieldInfo),
			                                   (m, o) => ((m as FieldInfo).GetValue(o) as IDisposable),
			                                   (m, o) => (m as FieldInfo).SetValue(o, null));
			
			// Properties are handled only after all fields have been disposed and cleared.
			DisposeOfManagedDisposableItems(disposableObject, 
			                                   (from m in mis where m is PropertyInfo select m as PropertyInfo),
			                                   (m, o) => ((m as PropertyInfo).GetValue(o, null) as IDisposable),
			                                   (m, o) => (m as PropertyInfo).SetValue(o, null, null));
		}
		
		
		private static void DisposeOfManagedDisposableItems<T>(Object disposableObject, 
		                                                       IEnumerable<T> mis, 
		                                                       Func<T, Object, IDisposable> getValue, 
		                                                       Action<T, Object> clearValue 
		                                                        ) where T : MemberInfo{
			// A member is cleared only after its Dispose returns, and members already holding null
			// are skipped. If Dispose throws, that member keeps its value and the remaining
			// members are not reached.
			foreach(T m in mis){
				var d = getValue(m, disposableObject);
				if(d != null){
					d.Dispose();
					clearValue(m, disposableObject);
				}
			}
		}
	}
}
