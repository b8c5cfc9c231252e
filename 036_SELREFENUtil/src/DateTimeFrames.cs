/*
 * Wraps a DateTime and expresses its sub-second part as a frame count at 29.97 frames per second,
 * so times read and print as HH:mm:ss:ff. Frames are never stored. The Frames property derives
 * them from the milliseconds, and the frame-taking constructor, Parse and AddFrames turn frames
 * back into milliseconds. Parse and ToString share one date, time and frames text layout, and the
 * comparison and subtraction operators work from the wrapped DateTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SELREFEN.Util
{
	public struct DateTimeFrames 
	{
		DateTime dt;
		public DateTime DateTime
		{
			get
			{
				return dt;
			}
			set
			{
				dt = value;
			}
		}
		
		public uint Frames
		{
			get
			{
				// Rounds to the nearest frame: 500 ms gives 500 * 29.97 / 1000 = 14.985, plus .5
				// is 15.485, which the cast cuts to 15.
				return (uint)(dt.Millisecond * 29.97 / 1000.0 + .5);	// * fps / milli  = frames
			}
		}

		public string Time
		{
			get
			{
				// Gives the same text as ToShortString, built from a DateTime format string, with
				// frames padded to two digits.
				return String.Format("{0}:{1}", dt.ToString("HH:mm:ss"), Frames.ToString("00") );
			}
		}

		public string Date
		{
			get
			{
				return dt.Date.ToString("MM/dd/yyyy");
			}
		}
		

		public DateTimeFrames(string s) 
		{
			// A struct constructor may assign the whole instance, so this copies the parsed value
			// wholesale, and bad text throws the FormatException from Parse.
			this = DateTimeFrames.Parse(s);
		}

		public DateTimeFrames(DateTime dt)
		{
			this.dt = dt;
		}

		public DateTimeFrames(DateTime dt, UInt32 frames)
		{
			// Frame 9 becomes 9 * 1000 / 29.97, about 300.3 ms, which replaces whatever
			// milliseconds dt already had.
			this.dt = dt.AddMilliseconds(frames*1000.0/29.97 - dt.Millisecond ); // remove milliseconds, and add our approximation to frames
		}

		public DateTimeFrames Add( TimeSpan ts )
		{
			DateTimeFrames result = new DateTimeFrames();
			result.dt = this.dt;
			result.dt = this.dt.Add(ts);
			return result;
		}

		public DateTimeFrames AddSeconds( long seconds )
		{
			DateTimeFrames result = new DateTimeFrames();
			result.dt = this.dt;
			result.dt = result.dt.AddSeconds(seconds);
			return result;
		}

		public DateTimeFrames AddFrames( long frames )
		{
			DateTimeFrames result = new DateTimeFrames();
			result.dt = this.dt;
			// A negative count moves backwards, and 30 frames is about 1001 ms.
			result.dt = result.dt.AddMilliseconds(frames * 1000.0 / 29.97 );	// into milliseconds, this will be truncated
			return result;
		}

		// parses as : 06/29/2006 14:07:00:09
		public static DateTimeFrames Parse( string s )
		{
			try
			{
				int last_colon = s.LastIndexOf(':');
				// Takes exactly the two characters after the last colon as frames. Fewer than two
				// throws, and the catch reports that as a format error.
				uint frames = System.Convert.ToUInt32(s.Substring(last_colon + 1, 2));
				string s2 = s.Remove(last_colon);
				// Reads the text as UTC and keeps the result in UTC.
				DateTime dt = DateTime.ParseExact(s2, "MM/dd/yyyy HH:mm:ss", null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
				return new DateTimeFrames(dt, frames);
			}
			catch( Exception e)
			{
				throw new FormatException(String.Format("String not in format MM/dd/yyyy HH:mm:ss:ff. Error {0}", e));
			}
		}

		// puts as : 06/29/2006 14:07:00:09
		public override string ToString()
		{
			return string.Format("{0}:{1}", dt.ToString("MM/dd/yyyy HH:mm:ss"), Frames.ToString("00"));	
		}


		public string ToShortString()
		{
			return String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", dt.Hour, dt.Minute, dt.Second, this.Frames);
		}

		public static bool operator ==(DateTimeFrames d1, DateTimeFrames d2)
		{
			// If both are null, or both are same instance, return true.
			if (System.Object.ReferenceEquals(d1, d2))
			{
				return true;
			}

			// If one is null, but not both, return false.
			if (((object)d1 == null) || ((object)d2 == null))
			{
				return false;
			}

			if (d1.DateTime != d2.DateTime)
				return false;

			if (d1.Frames != d2.Frames)
				return false;

			// now works out
			return true;

		}

		public static bool operator !=(DateTimeFrames d1, DateTimeFrames d2)
		{
			return !(d1 == d2);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override bool Equals(object o)
		{
			return this == (DateTimeFrames)o;
		}

		public static bool operator <(DateTimeFrames lhs, DateTimeFrames rhs)
		{
				if( lhs == rhs ) 
					return false;
				
				if( lhs.DateTime > rhs.DateTime ) 
					return false;

				// we're all good, lhs < rhs
				return true;
		}

		public static bool operator <=(DateTimeFrames lhs, DateTimeFrames rhs)
		{
				if( lhs == rhs ) 
					return true;
				return lhs < rhs;
		}

		public static bool operator >(DateTimeFrames lhs, DateTimeFrames rhs)
		{
				if( lhs == rhs ) 
					return false;
				
				if( lhs.DateTime < rhs.DateTime ) 
					return false;

				// we're all good, lhs > rhs
				return true;
		}

		public static bool operator >=(DateTimeFrames lhs, DateTimeFrames rhs)
		{
				if( lhs == rhs ) 
					return true;
				return lhs > rhs;
		}

		/// <summary>
		/// Returns the frame distance rounded half away from zero: a 1000 ms gap gives 29.97, which
		/// is shifted to 30.47 and truncated to 30, while -1000 ms gives -30.
		/// </summary>
		public static long operator -(DateTimeFrames lhs, DateTimeFrames rhs)
		{
			double ret_double = 0;

			// how close really?

			ret_double = ( lhs.DateTime - rhs.DateTime ).TotalMilliseconds * 29.97 / 1000.0;

			if( ret_double > 0 )
				ret_double += .5;
			else if( ret_double < 0 )
				ret_double -= .5;
			
			return (long)ret_double;
		}
	}
}
