/*
 * Serves log entries from the log directory for /logs/show. Files whose names start with a
 * requested process prefix and whose last write time falls in the window are read, and their XML
 * entries are rebuilt line by line. Entries whose dateTime lies strictly inside the range are kept
 * and returned sorted by time inside one log element. HandleRequest stores the range and process
 * list in instance fields that FilterProcess and MergeFiles then read, so these must be set first;
 * every request reuses the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using SELREFEN.SE.Util.Web;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.RemoteManagement.WebApplications
{
	internal class LogWebApplication : IApplication
	{
		/// <summary>
		/// Matches a complete single-line entry: an opening tag at the start and a closing tag at
		/// the end.
		/// </summary>
		string matchingBracesRegex = @"^\<.+\>.*\<\/[a-zA-Z]+\>\s*";
		private List<string> processes;
		List<FileInfo> filesToShow;
		List<XmlNode> returnedNodes;
		DateTime fromDt;
		DateTime toDt;

		#region IApplication Members

		public bool CanHandleRequest(Request request)
		{
			if (request.Path == "logs" || request.Path == "logs/show")
				return true;
			else
				return false;
		}

		public Response HandleRequest(Request request)
		{
			if (!CanHandleRequest(request))
				return null;

			switch (request.Path)
			{
				case "logs/show":
					string processFilter = request.Parameters["ProcessFilter"];
					string fromDateTime = request.Parameters["FromDateTime"];
					string toDateTime = request.Parameters["ToDateTime"];

					// FromDateTime must parse as a date; ToDateTime may be the literal Most
					// Current, which means now.
					fromDt = DateTime.Parse(fromDateTime);

					if (toDateTime.Equals("Most Current"))
						toDt = DateTime.Now;
					else
						toDt = DateTime.Parse(toDateTime);

					filesToShow = new List<FileInfo>();
					if (!string.IsNullOrEmpty(processFilter))
						processes = new List<string>(processFilter.Split(','));
					else
						processes = new List<string>();

					// An alias in the filter is replaced by the RenderController prefix, or simply
					// removed when that prefix is already listed, so it is never matched twice.
					if (processes.Contains("Galvavik") && !processes.Contains("SELREFEN.RenderController"))
					{
						processes.Remove("Galvavik");
						processes.Add("SELREFEN.RenderController");
					}
					else if(processes.Contains("Galvavik"))
						processes.Remove("Galvavik");
					
					DirectoryInfo logdir = new DirectoryInfo(Config.LogRoot);
					// A file qualifies by name prefix and by a last write time from fromDt up to
					// 59 minutes past toDt, so files written shortly after the range are still
					// read; entries are trimmed to the exact range later. An empty filter matches
					// no files and yields an empty log element.
					foreach (FileInfo fi in logdir.GetFiles())
						if (FilterProcess(fi)
							&& fi.LastWriteTime >= fromDt
							&& fi.LastWriteTime <= toDt + TimeSpan.FromMinutes(59)
							&& !filesToShow.Contains(fi))
								filesToShow.Add(fi);

					MergeFiles(filesToShow);
					if (returnedNodes != null)
					{
						StringBuilder resultRoot = new StringBuilder();
						resultRoot.Append("<log>");

						foreach (XmlNode node in returnedNodes)
							resultRoot.Append(node.OuterXml);
						resultRoot.Append("</log>");

						return (SELREFEN.SE.Util.Web.Response.returnString(resultRoot.ToString().Replace('\0',' '), MediaType.Xml));
					}

					return (SELREFEN.SE.Util.Web.Response.Error);

				default:
					return Response.Error;
			}
		}

		#endregion IApplication Members

		private void MergeFiles(IEnumerable<FileInfo> filesToShow)
		{
			Regex matchingBraces = new Regex(matchingBracesRegex);
			XmlDocument xDoc = new XmlDocument();
			xDoc.LoadXml("<root />");

			String line = "";
			String buffer = "";
			returnedNodes = new List<XmlNode>();

			foreach (FileInfo fi in filesToShow)
			{
				// FileShare.ReadWrite lets files that are still open for writing be read.
				using (StreamReader sr = new StreamReader(File.Open(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					line = "";
					buffer = "";
					xDoc.DocumentElement.RemoveAll();

					while ((line = sr.ReadLine()) != null)
					{
						line = line.Trim();
						string[] lines;

						if (line.Contains("\0"))
							lines = line.Split('\0');
						else
							lines = new[] { line };

						foreach (string l in lines)
						{
							if (string.IsNullOrEmpty(l))
								continue;
							string linetoAttach = l;
							if (l.EndsWith("\0") && l.Length > 1)
								linetoAttach = l.Substring(0, l.Length - 1);

							if (matchingBraces.IsMatch(linetoAttach))
							{
								AppendFragment(xDoc, linetoAttach);
							}
							else
							{
								// Lines that aren't a complete entry are joined without separators
								// until the text ends in '>', which rebuilds entries spread over
								// several lines; the buffer starts empty for each file.
								buffer += linetoAttach;
								if (buffer.EndsWith(">"))
								{
									AppendFragment(xDoc, buffer);
									buffer = "";
								}
							}
						}
					}

					// Entries without a parseable dateTime are logged and skipped, so every kept
					// node has the attribute that DateComparer needs. Both bounds are exclusive.
					// Kept nodes stay usable after RemoveAll detaches them for the next file.
					XmlNodeList children = xDoc.DocumentElement.ChildNodes;
					foreach (XmlNode node in children)
					{
						try
						{
							DateTime dt = DateTime.Parse(node.Attributes["dateTime"].Value);
							if (dt > fromDt && dt < toDt)
								returnedNodes.Add(node);
						}
						catch (Exception ex)
						{
							SELREFEN.Util.Logging.Log.Error(ex.ToString());
						}
					}
				}
			}

			// Sorting only after all files are read interleaves entries from different processes
			// in time order.
			returnedNodes.Sort(new DateComparer());
		}


		private void AppendFragment(XmlDocument xDoc, String line)
		{
			XmlDocumentFragment fragment = MakeValidXml(xDoc, line);
			if (fragment != null)
				xDoc.DocumentElement.AppendChild(fragment);
		}

		/*
		 * valid wellformed xml appends a proper header and footer that are:
		 * 1)root node
		 * 2)end root node
		 */
		private XmlDocumentFragment MakeValidXml(XmlDocument xd, String line)
		{
			// Wraps the text between the first '>' and the last '<' in CDATA, so markup characters
			// in the message don't break parsing. For example, <e dateTime="t">a<b</e> becomes <e
			// dateTime="t"><![CDATA[a<b]]></e>. Any failure is logged and gives null, which
			// AppendFragment skips.
			try
			{
				string header = line.Substring(0, line.IndexOf(">") + 1);
				string footer = line.Substring(line.LastIndexOf("<"));

				string messageBody = line.Substring(header.Length, line.Length - header.Length - footer.Length);
				messageBody = messageBody.Replace("\0", "[null]");
				messageBody = "<![CDATA[" + messageBody + "]]>";

				line = header + messageBody + footer;

				XmlDocumentFragment node = xd.CreateDocumentFragment();
				node.InnerXml = line;
				return node;
			}
			catch (Exception ex)
			{
				SELREFEN.Util.Logging.Log.Error(ex.Message);
			}
			return null;
		}

		private bool FilterProcess(FileInfo fi)
		{
			foreach (string pf in processes)
				if (fi.Name.StartsWith(pf))
					return true;

			return false;
		}
	}

	class DateComparer : IComparer<XmlNode>
	{
		#region IComparer<XmlNode> Members

		/// <summary>
		/// Parses both dateTime attributes with the fixed pattern M/dd/yyyy h:mm:ss.fff tt and
		/// orders them ascending.
		/// </summary>
		public int Compare(XmlNode x, XmlNode y)
		{
			string dateTimeFormat = @"M/dd/yyyy h:mm:ss.fff tt";
			string dtX = x.Attributes["dateTime"].InnerText;
			string dtY = y.Attributes["dateTime"].InnerText;

			DateTime lhs = SELREFEN.Util.Toolbox.StringToDateTime(dtX, dateTimeFormat, false);
			DateTime rhs = SELREFEN.Util.Toolbox.StringToDateTime(dtY, dateTimeFormat, false);

			if (lhs < rhs)
				return -1;
			else if (lhs == rhs)
				return 0;
			return 1;
		}

		#endregion
	}

}
