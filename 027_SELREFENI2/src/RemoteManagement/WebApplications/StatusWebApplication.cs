/*
 * Answers /status requests. status fetches the I2 service's status through WCF into a temp file
 * and appends watch-point elements built from elapsed-time performance counters. status/heid
 * reports the headend id and name from the product config, and status/cpu and status/mem each
 * return a single counter reading. Other subpaths give an error response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;
using SELREFEN.Util.Performance;
using SELREFEN.SE.Util.Web;

namespace SELREFEN.I2.RemoteManagement.WebApplications
{
	/// <summary>
	/// The Status Web Application has been updated to output watchpoint attributes:
	/// alertProgress: The state of the counter expected limit 0 to less than 1 being green,
	/// 1 to less than 2 being yellow and greater than or equal to 2 being red
	/// lastEventTime: The date time of the last event from the service.
	/// </summary>
	class StatusWebApplication : IApplication
	{
		/// <summary>
		/// Shared by every instance, unlike cfgMgr, which each instance creates.
		/// </summary>
		private static DataAccessLayer dal = new DataAccessLayer();
		private MachineConfigManager cfgMgr = new MachineConfigManager();

		protected Response LookupCounter(string categoryName, string counterName, string instanceName)
		{
			return (Response.returnString(LookupCounterValue(categoryName, counterName, instanceName).ToString()));
		}

		protected float LookupCounterValue(string categoryName, string counterName, string instanceName)
		{
			PerformanceCounter counter = SELREFEN.Util.Performance.PerformanceCounterManager.Instance.GetCounter(counterName, categoryName, instanceName, true);
			// returns the first value it can lay its hands on. (may be a little out to lunch first time)
			return (counter.NextValue());
		}

		#region IApplication Members

		public bool CanHandleRequest(Request request)
		{
			return (request.AbsolutePath.StartsWith("/status"));
		}

		public Response HandleRequest(Request request)
		{
			if (!CanHandleRequest(request))
				return null;

			// Routing uses Path, while CanHandleRequest checks AbsolutePath against /status.
			switch (request.Path)
			{
				case "status":
				{
					using (ChannelFactory<WCF.II2Service> factory =
						new ChannelFactory<WCF.II2Service>(new NetTcpBinding(),
						                            new EndpointAddress(new Uri(Config.I2Service.RemotingUri))))
					{
						string statusFile = SELREFEN.Util.Toolbox.GetTempFileName(Config.VolatileRoot, "status");
						try
						{
							WCF.II2Service proxy = factory.CreateChannel();
							XmlDocument statusxml = new XmlDocument();
							// The service writes its status XML to the temp file, which is loaded
							// here and deleted afterwards whatever happens.
							proxy.WriteStatus(statusFile);
							statusxml.Load(statusFile);

							XmlDocument counters = GetPerformanceCounters();
							// Only the root's children, that is the watchPoints element, are
							// copied under the status document's root.
							foreach (XmlNode node in counters.DocumentElement.ChildNodes)
								statusxml.DocumentElement.AppendChild(statusxml.ImportNode(node, true));

							return SELREFEN.SE.Util.Web.Response.returnString(statusxml.InnerXml, MediaType.Xml);
						}
						catch (Exception ex) when (ex is EndpointNotFoundException || ex is System.Net.Sockets.SocketException)
						{
							string message = "I2Service is not running at " + Config.I2Service.RemotingUri + ": " + ex.Message;
							return new Response(ResponseCode.Error, MediaType.Text, Response.returnString(message).Data);
						}
						finally
						{
							File.Delete(statusFile);
						}
					}
				}
				case "status/heid":
				{
					List<String> errList = new List<string>();

					ProductConfig cfgr_ = ProductConfig.LoadConfig(errList, DataViewTimes.BuildDataViewTimes(), dal);
					string headendname = cfgr_.FindKey("HeadendName");

					// Returns id : name, with a placeholder when HeadendName is missing or empty.
					return SELREFEN.SE.Util.Web.Response.returnString(cfgMgr.GetHeadendId() + " : " + (string.IsNullOrEmpty(headendname) ? "undefined HeadendName" : headendname));
				}
				case "status/cpu":
					return LookupCounter("Processor", "% Processor Time", "_Total");
				case "status/mem":
					return LookupCounter("Memory", "% Committed Bytes In Use", "");
			}
			return Response.Error;
		}

		private XmlDocument GetPerformanceCounters()
		{
			XmlDocument doc = new XmlDocument();
			XmlNode today = doc.AppendChild(doc.CreateElement("status"));
			XmlElement watchPoints = doc.CreateElement("watchPoints");
			today.AppendChild(watchPoints);
			// A watch point whose counter can't be read is skipped silently, so the output may
			// list fewer watch points than the configuration.
			foreach (PerformanceCounterWatchPoint counter in Config.PerformanceCounterWatchPointList)
			{
				string watchPoint = counter.CounterName;
				try
				{
					ElapsedTimer pc = new ElapsedTimer(watchPoint, Config.PerfCtI2ClientCategory);

					XmlElement xmlCounter = doc.CreateElement("watchPoint");
					xmlCounter.SetAttribute("name", watchPoint);
					xmlCounter.SetAttribute("alertProgress", AlertProgress(pc, counter.Threshold));
					xmlCounter.SetAttribute("lastEventTime", LastEventTime(pc));

					watchPoints.AppendChild(xmlCounter);
				}
				catch
				{ }
			}
			return (doc);
		}

		public string AlertProgress(ElapsedTimer pc, float maxDuration)
		{
			if (pc.GetSample().RawValue == 0) return "1"; // hack for "never" running, return some red alert
			// Ratio of the counter value to the threshold; for example, 30 against 20 gives 1.5. A
			// zero threshold gives Infinity, or NaN for a zero value, because this is float
			// division.
			float result = (float)pc.GetValue() / maxDuration;
			return (result.ToString());
		}

		private string LastEventTime(ElapsedTimer pc)
		{
			CounterSample lastSample = pc.GetSample();
			if (lastSample.RawValue == 0) return ("n/a");
			// The raw value is treated as the last event's timestamp in counter ticks, and the
			// tick difference divided by ticks per millisecond gives its age. For example, a
			// frequency of 10,000,000 and a difference of 50,000,000 give 5,000 ms, so the result
			// is now minus 5 seconds. A frequency below 1000 makes the divisor 0 and throws, and
			// GetPerformanceCounters then skips that watch point.
			long milliseconds = (lastSample.CounterTimeStamp - lastSample.RawValue) / (lastSample.CounterFrequency / 1000);
			DateTime retTime = DateTime.Now;
			return retTime.AddMilliseconds(-milliseconds).ToString("MM/dd/yyyy HH:mm:ss");
		}

		#endregion IApplication Members
	}
}
