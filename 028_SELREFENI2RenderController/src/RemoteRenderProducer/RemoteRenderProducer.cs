/*
 * Packs a playlist XML document and the local files it points to into a zip archive, and uploads
 * that archive over FTP under a name built from the queue time. The two-argument ProcessDoc is the
 * entry point: it decides whether cleanup is due and hands the document to a new thread running
 * the object overload. About once an hour that thread also lists the remote directory and deletes
 * archives whose names date them more than two days back. Failures in each FTP step are logged
 * rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

using System.Xml;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using SELREFEN.SE.Util.Zip;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.RemoteRenderProducer
{
	class RemoteRenderProducer
	{
		#region Public Methods 
		/// <summary>
		/// RemoteAddr, RemoteUser and RemotePass must each be a child of configNode, or the
		/// constructor throws; starting the clock here means the first cleanup comes no sooner than
		/// an hour later.
		/// </summary>
		public RemoteRenderProducer(XmlNode configNode)
		{
			remoteAddr = configNode.SelectSingleNode("RemoteAddr").InnerText;
			remoteUser = configNode.SelectSingleNode("RemoteUser").InnerText;
			remotePass = configNode.SelectSingleNode("RemotePass").InnerText;			
			lastCleanup = DateTime.UtcNow;
		}

		// Since this does a blocking file upload, execute in thread.
		public void ProcessDoc(Object threadStart)
		{
			try
			{
				// The argument is the nested ThreadStart holder built by the two-argument
				// overload, not the System.Threading delegate type.
				ThreadStart ts = (ThreadStart)threadStart;

				// Create the target file name			
				String remoteFile = String.Format("{0}.zip", ts.queueTime.ToString(DATETIME_FORMAT));

				// Build the zipfile in memory.
				MemoryStream msZip = new MemoryStream();
				// The whole archive is built in memory before any upload, so its length is known
				// and can be set as the request's ContentLength.
				using (ZipOutputStream zipOutput = new ZipOutputStream(msZip))
				{
					FtpWebRequest uploadRequest = (FtpWebRequest)WebRequest.Create(remoteAddr + @"/" + remoteFile);

					uploadRequest.Method = WebRequestMethods.Ftp.UploadFile;
					uploadRequest.Credentials = new NetworkCredential(remoteUser, remotePass);

					// [0] Add the playlist to the archive.
					ZipEntry playlist = new ZipEntry("playlist.xml");
					zipOutput.PutNextEntry(playlist);

					Toolbox.CopyStream((Stream)new XmlNodeDataSource(ts.doc.DocumentElement).GetSource(), zipOutput);
					
					// [1] Create and add bulk files to the archive.
					// Create a non-redundant set of strings to include in the archive.
					List<string> targetSet = new List<string>();					
					// Every text node and attribute value is scanned; values starting with c:\ in
					// any letter case are treated as local files and added once each.
					foreach (XmlNode elem in ts.doc.SelectNodes(@"//text()|//@*"))
					{
						if (elem.NodeType != XmlNodeType.Comment)
						{
							String target = elem.InnerText;
							if ((target.ToLower().StartsWith(@"c:\")) && !targetSet.Contains(target))
							{
								targetSet.Add(target);

								// but store with relative path names in archive.
								playlist = new ZipEntry(target.Substring(3));
								// Example: C:\media\a.wav is stored as media\a.wav; a missing file
								// still gets an empty entry, so the archive lists every referenced
								// path.
								FileInfo fInfo = new FileInfo(target);
								if (fInfo.Exists)
								{
									playlist.Size = fInfo.Length;
									zipOutput.PutNextEntry(playlist);
									using (Stream fileStream = File.OpenRead(target))
									{
										Toolbox.CopyStream(fileStream, zipOutput);
									}
								}
								else
								{
									playlist.Size = 0;
									zipOutput.PutNextEntry(playlist);
								}
							}
						}

					}

					// Finish writes the zip directory while the memory stream stays open, and the
					// rewind makes the upload copy start at byte 0.
					zipOutput.Finish();

					msZip.Seek(0, SeekOrigin.Begin);
					uploadRequest.ContentLength = msZip.Length;

					using (Stream uploadStream = uploadRequest.GetRequestStream())
					{
						Toolbox.CopyStream(msZip, uploadStream);
						uploadStream.Close();
					}

					using (FtpWebResponse uploadResponse = (FtpWebResponse)uploadRequest.GetResponse())
					{
						Log.Debug("Upload of {0} complete, status {1}", remoteFile, uploadResponse.StatusDescription);

						uploadResponse.Close();
					}
				}

				// Cleanup runs after the upload on this same thread, and only when the caller set
				// the flag.
				if (ts.doCleanup)
				{
					CleanUpFiles();
				}
			}
			catch (Exception ex)
			{
				Log.Error(String.Format("Error processing playlist: {0}", ex.Message), ex);
			}
		}

		public void ProcessDoc(XmlDocument doc, DateTime queueTime)
		{
			bool cleanFiles = false;

			// Cleanup is requested at most once per hour; lastCleanup moves forward here, before
			// the thread starts, so later calls within that hour pass false.
			if ((DateTime.UtcNow - lastCleanup).TotalHours >= 1)
			{
				cleanFiles = true;
				lastCleanup = DateTime.UtcNow;
			}
			Thread t = new Thread(ProcessDoc);
			t.Start(new ThreadStart(doc, queueTime, cleanFiles));
		}
		#endregion // Public Methods 


		#region Private Methods 	
		private DateTime ConvertToDateTime(string remoteFile)
		{
			// Names must hold the 24-character timestamp plus .zip; shorter names give
			// DateTime.MinValue, which counts as older than two days, so CleanUpFiles deletes them
			// too.
			if (remoteFile.Length < 24+4) // minimum length of filename + proper extension.
			{
				return DateTime.MinValue;
			}
			// If a long enough name's first 24 characters do not match the format, ParseExact
			// throws, which ends the listing loop in the catch of CleanUpFiles.
			return DateTime.ParseExact(remoteFile.Substring(0,24), DATETIME_FORMAT, null, DateTimeStyles.AssumeUniversal).ToUniversalTime();
		}

		private void CleanUpFiles()
		{
			try {
				FtpWebRequest listRequest = (FtpWebRequest)WebRequest.Create(remoteAddr + @"/");

				listRequest.Method = WebRequestMethods.Ftp.ListDirectory;
				listRequest.Credentials = new NetworkCredential(remoteUser, remotePass);
				listRequest.KeepAlive = false;

				using (FtpWebResponse listResponse = (FtpWebResponse)listRequest.GetResponse())
				{
					using (Stream responseStream = listResponse.GetResponseStream())
					{
						StreamReader reader = new StreamReader(responseStream);
						while (!reader.EndOfStream)
						{
							string filename = reader.ReadLine();					
							// Age is measured from the timestamp in the file name, not from any
							// date the server reports.
							DateTime expireDate = ConvertToDateTime(filename);

							// If stale, delete it.
							if (((DateTime.UtcNow - expireDate).TotalDays) > 2)
							{
								DeleteRemoteFile(filename);                // Clean it up...
							}						
						}

						Log.Info("ListDirectory Complete, status {0}",
							  listResponse.StatusDescription);
					}

					listResponse.Close();
				}
			}
			catch (Exception ex)
			{
				Log.Error(String.Format("ListDirectory failed: {0}", ex.Message), ex);
			}
		}
	
		private void DeleteRemoteFile(string file)
		{
			try {
				FtpWebRequest deleteRequest = (FtpWebRequest)WebRequest.Create(remoteAddr + @"/" + file);

				deleteRequest.Method = WebRequestMethods.Ftp.DeleteFile;
				deleteRequest.Credentials = new NetworkCredential(remoteUser, remotePass);
				deleteRequest.KeepAlive = false;

				using (FtpWebResponse deleteResponse = (FtpWebResponse) deleteRequest.GetResponse())
				{
					Log.Debug("DeleteFile complete, status {0}",
						  deleteResponse.StatusDescription);

					deleteResponse.Close();
				}
			}
			catch (Exception ex)
			{
				Log.Error(String.Format("DeleteFile failed: {0}", ex.Message), ex);
			}
		}
		#endregion // Private Methods 	

		#region Data Members 

		private readonly string remoteAddr;
		private readonly string remoteUser;
		private readonly string remotePass;
		private DateTime lastCleanup;
		/// <summary>
		/// The pattern yields exactly 24 characters, which ConvertToDateTime relies on, and it
		/// contains no colons because it forms the archive name.
		/// </summary>
		private static readonly string DATETIME_FORMAT = "yyyy-MM-dd HH-mm-ss ffff";		// UTC
		/// <summary>
		/// Carries the document, its queue time and the cleanup flag into the worker thread as one
		/// object.
		/// </summary>
		class ThreadStart
		{
			public ThreadStart(XmlDocument doc, DateTime queueTime, bool doCleanup)
			{
				this.doc = doc;
				this.queueTime = queueTime;
				this.doCleanup = doCleanup;
			}

			public XmlDocument doc;
			public DateTime queueTime;
			public bool doCleanup;
		}
		#endregion // Data Members 
  }

}
