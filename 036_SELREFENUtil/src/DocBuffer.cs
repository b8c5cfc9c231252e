/*
 * Queues strings and drains them as ISO-8859-1 bytes, one byte per character, into caller-supplied
 * arrays. Each Drain resumes mid-string where the previous one stopped, and Length counts the
 * characters still pending.
 */
using System;
using System.Collections;

namespace SELREFEN.Util {
	public class DocBuffer{

		int ByteCount;
		int CurrPos;
		int MaxBufferSize;
		ArrayList Docs = new ArrayList();

		public DocBuffer(int MaxBufferSize){
			this.MaxBufferSize = MaxBufferSize;
		}

		public int Length{
			get{return ByteCount;}
		}

		public int MaxSize{
			get{return MaxBufferSize;}
		}

		public bool Append(string s){
			// Rejects the whole string if it would pass the limit, so Append never splits a
			// string.
			if (s.Length + ByteCount > MaxBufferSize)
				return false;
			ByteCount += s.Length;
			Docs.Add(s);
			return true;
		}

		public int Drain(ref byte[] Output){
			if (Docs.Count == 0)
				return 0;
			int NumBytesToWrite = Output.Length;
			int wlen = 0;
			while(NumBytesToWrite>0){
				// Example: with docs "abc" and "de" and a 4-byte Output, 3 bytes come from "abc"
				// and 1 from "de", leaving CurrPos 1 and Length 1.
				wlen = Math.Min(NumBytesToWrite,((string)Docs[0]).Length-CurrPos);
				wlen = System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes((string)Docs[0],CurrPos,wlen,Output,Output.Length-NumBytesToWrite);
				CurrPos += wlen;
				ByteCount -= wlen;
				NumBytesToWrite -= wlen;
				if (CurrPos == ((string)Docs[0]).Length){
					CurrPos = 0;
					Docs.RemoveAt(0);
				}
				if (Docs.Count == 0)
				{
					break;
				}
			}
			return Output.Length - NumBytesToWrite;
		}

		public void Clear(){
			CurrPos = 0;
			ByteCount = 0;
			Docs.Clear();
		}
	}
}
