using System;
using System.Text;
using System.Collections;

namespace SELREFEN.Util
{
	
	/// <summary>
	/// Splits a byte stream into strings at each separator, raising ChunkReceived once per piece,
	/// across any number of Ingest calls.
	/// </summary>
	public class ChunkReader
	{
		public delegate void ChunkProcessor(string s);
		public event ChunkProcessor ChunkReceived ;
		/// <summary>
		/// Holds the text received since the last separator, joined once a separator shows up.
		/// </summary>
		ArrayList chunks = new ArrayList(1024);
		/// <summary>
		/// Keeps up to separator.Length - 1 trailing chars, so a separator split across two reads
		/// is still found. With a separator of 4 chars, 3 are kept.
		/// </summary>
		string prevTail = String.Empty;
		
		private string separator;
		private bool keepSeparator;
		
		public ChunkReader(string separator, bool keepSeparator)
		{
			this.separator = separator;
			this.keepSeparator = keepSeparator;
		}
		
		// Function walks a byte array and searches for a separator
		public void Ingest(ref byte[] bytes, int nbytes) {
			// ISO-8859-1 maps every byte to one char, so lengths and offsets stay equal to byte
			// counts.
			Encoding a = Encoding.GetEncoding("iso-8859-1"); // One to one mapping between bytes and chars
			string s = a.GetString(bytes, 0, nbytes);
			string s1;
			int i;
			if (prevTail.Length > 0) {
				// Insert the last tail of the last string at the front of the new string. So first consider it a tail
				s1 = prevTail + s;
			} else {
				s1 = s;
			}
			i = s1.IndexOf(separator);
			
			// Find separator in newly ingested string
			if (i >= 0) {
				// if separator is new Handle possible tail thats aggregated
				if (chunks.Count > 0) {
					// The pending pieces plus the new text make the full string; the match index
					// found in prevTail + s is shifted by the extra leading length.
					chunks.Add(s);
					string searched = s1;
					s1 = String.Concat(chunks.ToArray());
					i = (s1.Length - searched.Length) + i;
					chunks.Clear();
				} else {
					s1 = s;
				}
				// Walk the string and find all the separators
				int j = 0;
				while (i > -1) {
					// Find the next separator location
					int k = i + separator.Length;
					int l = keepSeparator
							   ? (i + separator.Length)
							   : i;
					
					// Pull out substring [previous location to l] minus the previous location
					string s2 = s1.Substring(j, (l - j));
					
					// reset the next previous location to denote this finished string
					// new locaiton is the end of the separator
					j = k;
					
					// Determine if there are any more separators
					i = k == s1.Length ? - 1 : s1.IndexOf(separator, k);
					// The event is raised with no null check, so at least one handler must be
					// attached before Ingest finds a separator.
					ChunkReceived(s2);
				}
				// There is a string left over at the end. Mark the position
				// and save the tail end of chunk for the next string read
				if (j < s1.Length) {
					int j1 = s1.Length - j;
					
					chunks.Add(s1.Substring(j, (s1.Length - j)));
					j1 = j1 < separator.Length - 1
								 ? j1
								 : separator.Length - 1;
					
					// The remainder is kept in chunks, and its last chars become the tail used for
					// the next search.
					prevTail = s1.Substring(s1.Length - j1, j1);
				} else {
					prevTail = String.Empty; 
				}
			} else { //No separator in chunk
				chunks.Add(s);
				// A short read is added to the previous tail so a separator spread over several
				// small reads is still found.
				if(s.Length >= (separator.Length - 1)){ // The incoming chunk is so large we dont need to worry about carrying over any prevTail
					prevTail = s.Substring(s.Length - (separator.Length - 1));
				} else {
					prevTail += s;
					if(prevTail.Length >= (separator.Length - 1)){
						prevTail = prevTail.Substring(prevTail.Length - (separator.Length - 1));
					}
				}
			}
		}

		public void Ingest(ref byte[] bytes) {
			Ingest(ref bytes, bytes.Length);
		}

	}
		
}
