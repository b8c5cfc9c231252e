/*
 * Keeps one shared instance that caches PerformanceCounter objects, and a static routine that adds
 * a counter to a category. Because the category must be recreated to gain a counter, AddCounter
 * saves the existing counters' definitions and raw values, deletes and re-creates the category,
 * then writes the values back. Each added counter's description is recorded against its name in
 * DynamicCounters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SELREFEN.Util.Performance
{
	public class PerformanceCounterManager
	{
		public static PerformanceCounterManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Cache keyed by name, category, instance and read-only flag; a counter is created on
		/// first request and reused after that.
		/// </summary>
		private readonly Dictionary<string, PerformanceCounter> counterMap = new Dictionary<string, PerformanceCounter>();

		public static readonly Dictionary<string, string> DynamicCounters = new Dictionary<string, string>();

		/// <summary>
		/// Creates a performance counter object for the given counter name/category
		/// combination.
		/// </summary>
		public PerformanceCounter GetCounter(string counterName, string counterCategory)
		{
			return GetCounter(counterName, counterCategory, false);
		}

		public PerformanceCounter GetCounter(string counterName, string counterCategory, bool isReadOnly)
		{
			// An empty instance name makes the four-argument overload use the constructor without
			// an instance.
			return GetCounter(counterName, counterCategory, "", isReadOnly);
		}

		public PerformanceCounter GetCounter(string counterName, string counterCategory, string instanceName, bool isReadOnly)
		{
			// The key holds name, category, instanceName and the read-only flag, so each
			// combination gets its own cached counter.
			var key = counterName + "/" + counterCategory + "/" + instanceName + "/" + isReadOnly;
			if(!counterMap.ContainsKey(key))
			{
				var counter = instanceName.Length == 0 ? (new PerformanceCounter(counterCategory, counterName, isReadOnly)) : new PerformanceCounter(counterCategory, counterName, instanceName, isReadOnly);
				counterMap[key] = counter;
			}

			return counterMap[key];
		}

		/// <summary>
		/// Returns true even when the counter already exists; any exception, such as First finding
		/// no matching category, is traced and gives false.
		/// </summary>
		public static bool AddCounter(string counterName, string counterDesc, string counterCategory, string categoryDesc)
		{
            bool bRet = false;
			try
			{
				var counterMap = new Dictionary<string, long>();
				var counterCreationData = new CounterCreationDataCollection();
				bool needsToAdd = false;

				if(PerformanceCounterCategory.Exists(counterCategory))
				{
					if(!PerformanceCounterCategory.CounterExists(counterName, counterCategory))
					{
						var counterCategories = PerformanceCounterCategory.GetCategories();
						var cat = counterCategories.First((c) => c.CategoryName == counterCategory);
						foreach(var counter in cat.GetCounters())
						{
							// Raw values are saved here because deleting the category discards
							// them.
							counterMap.Add(counter.CounterName, counter.RawValue);
							counterCreationData.Add(new CounterCreationData
							{
								CounterName = counter.CounterName,
								CounterHelp = counter.CounterHelp,
								CounterType = counter.CounterType
							});
						}

						needsToAdd = true;
					}
				}
				else
				{
					needsToAdd = true;
				}

				if(needsToAdd)
				{
					counterCreationData.Add(new CounterCreationData
					{
						CounterName = counterName,
						CounterHelp = counterDesc,
						CounterType = PerformanceCounterType.NumberOfItems32
					});

					if(PerformanceCounterCategory.Exists(counterCategory))
					{
						// Create cannot extend an existing category, so the old one is removed and
						// rebuilt from counterCreationData.
						PerformanceCounterCategory.Delete(counterCategory);
					}

					PerformanceCounterCategory.Create(counterCategory, categoryDesc,
						PerformanceCounterCategoryType.SingleInstance, counterCreationData);

					foreach(var counter in counterMap)
					{
						// Opening each saved counter writable and setting RawValue restores the
						// value it had before the delete; the object is not kept.
						var counterObject = new PerformanceCounter(counterCategory, counter.Key, false) { RawValue = counter.Value };
					}
				}

				// A description already present keeps its first name.
				if(!PerformanceCounterManager.DynamicCounters.ContainsKey(counterDesc))
				{
					PerformanceCounterManager.DynamicCounters.Add(counterDesc, counterName);
				}

				bRet = true; // success 
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
			}
            return bRet;
		}

		private static readonly PerformanceCounterManager instance = new PerformanceCounterManager();
	}
}
