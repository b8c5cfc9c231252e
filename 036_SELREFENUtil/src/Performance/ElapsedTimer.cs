using System;
using System.Diagnostics;

namespace SELREFEN.Util.Performance{

	/// <summary>
	/// Keeps its start time in the counter's RawValue as a Stopwatch timestamp, so the elapsed time
	/// is shared by everyone using the same counter.
	/// </summary>
	public class ElapsedTimer{
		private PerformanceCounter counter;

		public ElapsedTimer(string counterName, string counterCategory){
			PerformanceCounterManager pcl= PerformanceCounterManager.Instance;
			counter= pcl.GetCounter(counterName, counterCategory);
		}

		/// <summary>
		/// Kills the default constructor. A pcounter must be specified.
		/// </summary>
		public ElapsedTimer(){
			throw new ArgumentException("This class does not support the default constructor");
		}

		/// <summary>
		/// Sets the start time to the current time.
		/// </summary>
		public virtual void Reset(){
			counter.RawValue= Stopwatch.GetTimestamp();
		}

		/// <summary>
		/// Get's the current pCounter sample..
		/// </summary>
		/// <returns>The CounterSample used to calculate the pCounter value.</returns>
		public virtual System.Diagnostics.CounterSample GetSample(){
			return counter.NextSample();
		}

		/// <summary>
		/// Gets the elapsed time since the last Reset() or instantiation.
		/// </summary>
		/// <returns>The number of seconds since the last Reset()</returns>
		public virtual long GetValue(){
			System.Diagnostics.CounterSample sample= GetSample();
			// Timestamp difference over ticks per second gives whole seconds, truncated; for
			// example 25,000,000 ticks at 10,000,000 per second gives 2.
			long count = (sample.CounterTimeStamp- counter.RawValue)/sample.CounterFrequency;
			return count;
		}
	}
}
