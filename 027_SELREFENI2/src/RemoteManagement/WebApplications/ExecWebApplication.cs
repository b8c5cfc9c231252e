/*
 * Exposes executioner jobs over HTTP under /exec. A request for a job path is turned into a
 * textual work request, queued asynchronously on the executioner service over WCF, and answered
 * with a random token. The token maps to that work request in a dictionary guarded by a lock.
 * $status polls the executioner's queue for the job, $cancel queues a cancel job and moves the
 * caller to a new token, and $result returns the job's output file and then discards both the
 * token and the file. The set of accepted paths is fixed at construction from the job descriptions
 * for the given security level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using SELREFEN.I2.Util;
using SELREFEN.SE.Util.Web;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RemoteManagement.WebApplications
{
#region WorkRequestImplementation

internal class ExecWebApplication : IApplication
{
	private readonly List<Regex> filters;
	/// <summary>
	/// Splits a stored work request such as foo(a=1,_OutFile=out1) into the job name (group 1) and
	/// the output file path (group 2).
	/// </summary>
	private readonly Regex workRequestEx = new Regex(@"([^(]+)\(.*_OutFile=([^)]+)\)");
	private readonly string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
	/// <summary>
	/// Keys may not contain any of these characters and values may not contain the three in
	/// valueDelimiters, because they separate the name(key=value,...) syntax that ExecuteRequest
	/// builds.
	/// </summary>
	private static readonly char[] keyDelimiters = new char[] { ',', '=', '(', ')' };
	private static readonly char[] valueDelimiters = new char[] { ',', '(', ')' };
	// stores queryString as key, worker as value for Threading pool
	Dictionary<string, string> token2WorkRequest = new Dictionary<string, string>();

	public ExecWebApplication(JobFactory.JobSecurityLevel securityLevel)
	{
		filters = new List<Regex>();

		// The control endpoints accept an optional trailing slash, except $help, which must match
		// exactly.
		filters.Add(new Regex(@"^/exec/\$status/?$"));
		filters.Add(new Regex(@"^/exec/\$cancel/?$"));
		filters.Add(new Regex(@"^/exec/\$result/?$"));
		filters.Add(new Regex(@"^/exec/\$help$"));
		XmlDocument doc = GetJobInfo(null, securityLevel);

		// Each workRequest name allowed at this security level adds one accepted path,
		// /exec/<name>; HandleRequest rejects anything these filters don't match before it
		// executes anything.
		foreach (XmlElement elem in doc.SelectNodes(@"//job/workRequest"))
			filters.Add(new Regex(@"^/exec/(" + elem.GetAttribute("name") + ")$"));
	}

	#region IApplication Members

	public bool CanHandleRequest(Request request)
	{
		foreach (Regex filter in filters)
			if (filter.IsMatch(request.AbsolutePath))
				return true;

		return false;
	}

	#endregion IApplication Members

	/// <summary>
	/// Reads the job descriptions from the executioner executable and the F# library in the
	/// application's base directory, as an XML document whose job/workRequest elements the
	/// constructor scans.
	/// </summary>
	private static XmlDocument GetJobInfo(string filter, JobFactory.JobSecurityLevel security)
	{
		List<string> dllfiles = new List<string>();
		dllfiles.Add(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.Executioner.exe"));
		dllfiles.Add(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.I2FSharpLib.dll"));
		return JobFactory.JobFactoryReflection.Document(dllfiles, filter, security);
	}

	/// <summary>
	/// Builds a 32-character token from 32 cryptographic random bytes, each mapped to a character
	/// of chars, and registers it against the work request under the dictionary lock; if the token
	/// is already live, it calls itself again for a fresh one.
	/// </summary>
	protected string GenerateWorkRequestToken(string workRequest)
	{
		byte[] randomBytes = new byte[32];
		using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
		{
			rng.GetBytes(randomBytes);
		}
		StringBuilder temp = new StringBuilder(32);
		for (int i = 0; i < 32; i++)
		{
			temp.Append(chars[randomBytes[i] % (chars.Length - 1)]);
		}
		string token = temp.ToString();
		lock (token2WorkRequest)
		{
			if (!token2WorkRequest.ContainsKey(token))
			{
				token2WorkRequest.Add(token, workRequest);
				return (token);
			}
		}
		// recursing here because of a dumb, dumb unlikely bug :D
		return (GenerateWorkRequestToken(workRequest));
	}

	protected void RemoveWorkRequestToken(string token)
	{
		lock (token2WorkRequest)
		{
			token2WorkRequest.Remove(token);
		}
	}

	protected string LookupWorkRequest(string token)
	{
		lock (token2WorkRequest)
		{
			if (token2WorkRequest.ContainsKey(token))
				return (token2WorkRequest[token]);
		}
		return (null);
	}

	/// <summary>
	/// Rewrites an HTTP request into the executioner's call syntax and sends it over NetTcp. For
	/// example, /exec/foo with a=1 and b= becomes foo(a=1,_OutFile=&lt;temp file&gt;), where b is
	/// dropped because empty values are skipped. Async mode returns that work-request string, and
	/// sync mode waits and returns the output file path. On any failure the temp file is deleted
	/// and the exception rethrown. The passed request's parameters are changed in place.
	/// </summary>
	protected string ExecuteRequest(Request request, bool async)
	{
		using (System.ServiceModel.ChannelFactory<WCF.IExecutioner> factory =
						 new System.ServiceModel.ChannelFactory<WCF.IExecutioner> (new System.ServiceModel.NetTcpBinding(),
						                            new System.ServiceModel.EndpointAddress(new Uri(Config.Executioner.RemotingUri))))
		{
			WCF.IExecutioner logexec = factory.CreateChannel() ;

			string ofile = SELREFEN.Util.Toolbox.GetTempFileName(Config.VolatileRoot, "exec");
			try
			{
				// Removing any client-supplied _OutFile and re-adding it places it last in
				// AllKeys, which workRequestEx relies on to find the path.
				request.Parameters.Remove("_OutFile");
				foreach (string key in request.Parameters.AllKeys)
				{
					if (ContainsAny(key, keyDelimiters) || ContainsAny(request.Parameters[key], valueDelimiters))
						throw (new ArgumentException("Invalid work request parameter"));
				}
				request.Parameters.Add("_OutFile", ofile);
				StringBuilder rbuild = new StringBuilder();
				// Substring(6) strips the leading /exec/.
				rbuild.AppendFormat("{0}(", request.AbsolutePath.Substring(6));
				bool first = true;
				foreach (string key in request.Parameters.AllKeys)
				{
					if (request.Parameters[key].Length > 0)
					{
						if (first)
						{
							rbuild.AppendFormat("{0}={1}", key, request.Parameters[key]);
							first = false;
						}
						else
							rbuild.AppendFormat(",{0}={1}", key, request.Parameters[key]);
					}
				}
				rbuild.AppendFormat(")");
				if (async)
				{
					logexec.ExecuteAsync(rbuild.ToString());
					return (rbuild.ToString());
				}
				else
				{
					logexec.Execute(rbuild.ToString());
					return (ofile);
				}
			}
			catch (Exception)
			{
				File.Delete(ofile);
				throw;
			}
		}
	}

	private static bool ContainsAny(string text, char[] delimiters)
	{
		return (text != null && text.IndexOfAny(delimiters) >= 0);
	}

	/// <summary>
	/// Runs getQueueStatus synchronously, loads its XML output and returns the first
	/// /Queues/Queue/Job whose workRequest attribute equals the string stored for the token. A null
	/// result means no queued job matched or the output couldn't be read, and callers treat null as
	/// finished. The status output file is deleted in every case.
	/// </summary>
	private XmlNode GetJobStatus(string token)
	{
		// A missing token and an unknown token both raise ArgumentNullException.
		if (string.IsNullOrEmpty(token))
			throw (new ArgumentNullException());
		string workRequest = LookupWorkRequest(token);
		if (string.IsNullOrEmpty(workRequest))
			throw (new ArgumentNullException());

		Request jobRequest = new Request();
		jobRequest.AbsolutePath = "/exec/getQueueStatus";
		jobRequest.Parameters = new System.Collections.Specialized.NameValueCollection();
		string statusOutFile = ExecuteRequest(jobRequest, false);

		try
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(statusOutFile);

			Log.Debug("Looking for workRequest: {0} in statusOutFile {1}", workRequest, statusOutFile);
			XmlNode job = null;
			foreach (XmlElement candidate in doc.SelectNodes("/Queues/Queue/Job"))
			{
				if (candidate.GetAttribute("workRequest") == workRequest)
				{
					job = candidate;
					break;
				}
			}
			Log.Debug(job.ToString());
			return (job);
		}
		catch (Exception ex)
		{
			Log.Error(ex.ToString());
			return null;
		}
		finally
		{
			Log.Debug("Deleting statusOutFile {0}", statusOutFile);
			File.Delete(statusOutFile);
		}

	}
	/// <summary>
	/// Answers a poll with a WorkRequest element. wait is 0 when the job is no longer queued, 1 on
	/// the first answer after submitting and 2 on later polls. Any failure removes the token before
	/// rethrowing, so a failed lookup also ends the token's life.
	/// </summary>
	protected Response HandleStatusRequest(string token, bool firstTime)
	{
		try
		{
			XmlDocument response = new XmlDocument();
			XmlNode job = GetJobStatus(token);
			if (job == null)
			{
				XmlElement elem = response.CreateElement("WorkRequest");
				elem.SetAttribute("wait", "0");
				elem.SetAttribute("token", token);
				elem.SetAttribute("inFront", "0");
				response.AppendChild(elem);
			}
			else
			{
				int inFront = 0;
				// inFront counts the jobs ahead in the same Queue; for example, a Job with two
				// earlier siblings gives 2.
				for (XmlNode node = job.PreviousSibling; node != null; node = node.PreviousSibling)
					inFront++;
				XmlElement elem = response.CreateElement("WorkRequest");
				elem.SetAttribute("wait", firstTime ? "1" : "2");
				elem.SetAttribute("token", token);
				elem.SetAttribute("inFront", inFront.ToString());
				response.AppendChild(elem);
			}
			return (SELREFEN.SE.Util.Web.Response.returnString(response.InnerXml, MediaType.Xml));
		}
		catch (Exception)
		{
			RemoveWorkRequestToken(token);
			throw;
		}
	}

	/// <summary>
	/// If the job has already left the queue, its result is returned instead. Otherwise a cancelJob
	/// naming the job's id is queued, and the caller goes on polling under a new token for that
	/// cancel request. The original token is removed either way.
	/// </summary>
	protected Response HandleCancelRequest(string token)
	{
		try
		{
			XmlNode job = GetJobStatus(token);
			if (job == null)
				return (HandleFinishedWorkRequest(token));
			string jobId = job.Attributes["id"].Value;

			System.Collections.Specialized.NameValueCollection cancelparams = new System.Collections.Specialized.NameValueCollection();
			cancelparams.Add("JobToCancelId", jobId);
			Request cancelRequest = new Request ();
			cancelRequest.AbsolutePath = "/exec/cancelJob" ;
			cancelRequest.Parameters = cancelparams;
			string cancelJob = ExecuteRequest(cancelRequest, true);
			// generate a new token for the JOB_CANCEL request
			string cancelToken = GenerateWorkRequestToken(cancelJob);
			return (HandleStatusRequest(cancelToken, true));
		}
		finally
		{
			RemoveWorkRequestToken(token);
		}
	}

	/// <summary>
	/// Recovers the output path from the work request stored for the token. The file is returned as
	/// XML when it loads as an XML document and as-is otherwise. An unknown token, or a work
	/// request without _OutFile, gives an error response. Afterwards the token is removed and the
	/// file deleted, so a result can be fetched only once.
	/// </summary>
	public Response HandleFinishedWorkRequest(string token)
	{
		string workRequest = LookupWorkRequest(token);
		if (string.IsNullOrEmpty(workRequest))
			return (SELREFEN.SE.Util.Web.Response.Error);
		Match regexMatch = workRequestEx.Match(workRequest);
		if (!regexMatch.Success)
			return (SELREFEN.SE.Util.Web.Response.Error);
		string outFile = regexMatch.Groups[2].Value;
		try
		{
			// b/c the OutFile needs to be disposed
			// before it can get deleted.
			// determines whether it is a file or text
			try
			{
				// load the output file as XML first
				XmlDocument doc = new XmlDocument();
				doc.Load(outFile);
				return (SELREFEN.SE.Util.Web.Response.returnFile(outFile, MediaType.Xml));
			}
			catch
			{
			}
			// otherwise just drop it our as is
			return (SELREFEN.SE.Util.Web.Response.returnFile(outFile));
		}
		finally
		{
			RemoveWorkRequestToken(token);
			File.Delete(outFile);
		}
	}

	#region IApplication Members

	/// <summary>
	/// New job requests are queued asynchronously, and the token maps to the returned work-request
	/// string (not an output path) so that $result can extract _OutFile from it.
	/// </summary>
	public Response HandleRequest(Request request)
	{
		if (!CanHandleRequest(request))
			return null;
		if (request.AbsolutePath == "/exec/$help")
		{
			return (SELREFEN.SE.Util.Web.Response.returnString(GetJobInfo(null, JobFactory.JobSecurityLevel.None).InnerXml, MediaType.Xml));
		}
		else if (request.AbsolutePath == "/exec/$result")
			return (HandleFinishedWorkRequest(request.Parameters["token"]));
		else if (request.AbsolutePath == "/exec/$status")
			return (HandleStatusRequest(request.Parameters["token"], false));
		else if (request.AbsolutePath == "/exec/$cancel")
			return (HandleCancelRequest(request.Parameters["token"]));
		else
		{
			string outFile = ExecuteRequest(request, true);
			string token = GenerateWorkRequestToken(outFile);
			return (HandleStatusRequest(token, true));
		}

	}

	#endregion IApplication Members

}

#endregion WorkRequestImplementation
}
