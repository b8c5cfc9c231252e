using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.SE.Util.Web;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.RemoteManagement
{
    public class RemoteManagementTests
    {
        private static readonly Assembly Program = Assembly.Load("SELREFEN.RemoteManagement");

        /// <summary>
        /// Creates the named web application with the given constructor arguments.
        /// </summary>
        private static IApplication App(string name, params object[] args) =>
            (IApplication)Activator.CreateInstance(Program.GetType("SELREFEN.I2.RemoteManagement.WebApplications." + name), args);

        private static Request Get(string path, params string[] parameters)
        {
            var request = new Request { AbsolutePath = path };
            // Parameters come as name, value pairs; an odd count runs past the end of the array
            // and throws.
            for (int i = 0; i < parameters.Length; i += 2) request.Parameters.Add(parameters[i], parameters[i + 1]);
            return request;
        }

        private static string Text(Response response) => new StreamReader(response.Data).ReadToEnd();

        /// <summary>
        /// Each entry is an Info element with an invariant-culture 12-hour time and AM/PM, ending
        /// in a NUL and a newline.
        /// </summary>
        private static string Entry(DateTime time, string process, string message) =>
            string.Format("<Info dateTime=\"{0}\" process=\"{1}\">{2}</Info>\0\n",
                time.ToString("M/dd/yyyy hh:mm:ss.fff tt", System.Globalization.CultureInfo.InvariantCulture), process, message);

        [Fact]
        public void LogsShowMergesTheChosenProcessesInTheTimeWindow()
        {
            string root = InstallTree.Make();
            Directory.CreateDirectory(Config.LogRoot);
            DateTime now = DateTime.Now;
            // The "too early" entry at −30 min lies before the −25 min window start; e2's message
            // spans two lines.
            File.WriteAllText(Path.Combine(Config.LogRoot, "Executioner.log"),
                Entry(now.AddMinutes(-30), "SELREFEN.Executioner", "too early") + Entry(now.AddMinutes(-20), "SELREFEN.Executioner", "e1") + Entry(now.AddMinutes(-5), "SELREFEN.Executioner", "e2 line one\nline two"));
            // This message carries an entity and markup, to show they pass through verbatim.
            File.WriteAllText(Path.Combine(Config.LogRoot, "RemoteManagement.log"), Entry(now.AddMinutes(-10), "SELREFEN.RemoteManagement", "r1 &lt; <b>x</b>"));
            File.WriteAllText(Path.Combine(Config.LogRoot, "DataPump.log"), Entry(now.AddMinutes(-10), "SELREFEN.DataPump", "not chosen"));

            // Only Executioner and RemoteManagement are chosen, so the DataPump file is left out;
            // "Most Current" leaves the window open to now.
            string log = Text(App("LogWebApplication").HandleRequest(Get("/logs/show", "ProcessFilter", "Executioner,RemoteManagement",
                "FromDateTime", now.AddMinutes(-25).ToString("yyyy-MM-dd HH:mm:ss"), "ToDateTime", "Most Current")));
            // Entries from both files are merged by time, e1 (−20), r1 (−10), e2 (−5), each
            // message is wrapped in CDATA, and e2's newline is dropped. One optional leading
            // character is allowed.
            Assert.Matches("^.?<log><Info [^>]*><!\\[CDATA\\[e1\\]\\]></Info><Info [^>]*><!\\[CDATA\\[r1 &lt; <b>x</b>\\]\\]></Info><Info [^>]*><!\\[CDATA\\[e2 line oneline two\\]\\]></Info></log>$", log);

            log = Text(App("LogWebApplication").HandleRequest(Get("/logs/show", "ProcessFilter", "Executioner",
                "FromDateTime", now.AddMinutes(-25).ToString("yyyy-MM-dd HH:mm:ss"), "ToDateTime", now.AddMinutes(-15).ToString("yyyy-MM-dd HH:mm:ss"))));
            Assert.Contains("e1", log);
            Assert.DoesNotContain("e2", log);
        }

        /// <summary>
        /// Takes the place of the Executioner: records the work requests and answers getQueueStatus
        /// with the last asynchronous request queued as job 7.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class RecordingExecutioner : IExecutioner
        {
            public readonly List<string> Requests = new List<string>();

            public void ExecuteAsync(string workRequest) => Requests.Add(workRequest);

            public void Execute(string workRequest)
            {
                // Takes the path after "_OutFile=" (9 characters) and strips the closing
                // parenthesis. E.g. "getQueueStatus(A=1,_OutFile=/tmp/q)" gives "/tmp/q".
                string outFile = workRequest.Substring(workRequest.IndexOf("_OutFile=") + 9).TrimEnd(')');
                // Answers with job 6 ahead of job 7, and job 7 carries the last asynchronous
                // request escaped for XML.
                File.WriteAllText(outFile, "<Queues><Queue name=\"Metadata\"><Job id=\"6\" /><Job id=\"7\" workRequest=\""
                    + System.Security.SecurityElement.Escape(Requests[Requests.Count - 1]) + "\" /></Queue></Queues>");
            }
        }

        /// <summary>
        /// CanHandleRequest is invoked by reflection with a request for the path.
        /// </summary>
        private static bool Handles(IApplication app, string path) =>
            (bool)app.GetType().GetMethod("CanHandleRequest").Invoke(app, new object[] { Get(path) });

        [Fact]
        public void ExecOffersTheJobsOfItsSecurityLevelAndBuildsTheirWorkRequests()
        {
            InstallTree.Make();
            IApplication status = App("ExecWebApplication", JobSecurityLevel.Status);
            Assert.True(Handles(status, "/exec/getQueueStatus"));
            Assert.True(Handles(status, "/exec/cancelJob"));
            Assert.True(Handles(status, "/exec/$help"));
            Assert.False(Handles(status, "/exec/clearQueueJob"));
            Assert.False(Handles(status, "/exec/noSuchJob"));
            Assert.True(Handles(App("ExecWebApplication", JobSecurityLevel.None), "/exec/clearQueueJob"));
            // The help page at the Status level still lists clearQueueJob.
            Assert.Contains("name=\"clearQueueJob\"", Text(status.HandleRequest(Get("/exec/$help"))));

            var executioner = new RecordingExecutioner();
            int savedPort = Config.Executioner.RemotingPort;
            Config.Executioner.RemotingPort = InstallTree.FreePort();
            var host = new ServiceHost(executioner);
            host.AddServiceEndpoint(typeof(IExecutioner), new NetTcpBinding(), Config.Executioner.RemotingUri);
            host.Open();
            try
            {
                // B has an empty value and is left out of the request, which carries only A=1.
                string page = Text(status.HandleRequest(Get("/exec/getQueueStatus", "A", "1", "B", "")));
                Assert.Matches("^getQueueStatus\\(A=1,_OutFile=[^)]+\\)$", executioner.Requests[0]);
                Assert.Matches("<WorkRequest wait=\"1\" token=\"[a-z0-9]{32}\" inFront=\"1\" />", page);
                // 7 is the length of token=" before the 32-character token.
                string token = page.Substring(page.IndexOf("token=\"") + 7, 32);

                // Cancelling by token becomes a cancelJob request for job 7, found through the
                // queue status.
                status.HandleRequest(Get("/exec/$cancel", "token", token));
                Assert.Matches("^cancelJob\\(JobToCancelId=7,_OutFile=[^)]+\\)$", executioner.Requests[executioner.Requests.Count - 1]);

                // A value containing ")" makes ExecuteRequest throw, which reflection wraps in
                // TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => status.GetType().GetMethod("ExecuteRequest", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(status, new object[] { Get("/exec/getQueueStatus", "A", "1)"), true }));
            }
            finally
            {
                host.Close();
                Config.Executioner.RemotingPort = savedPort;
            }
        }

        [Fact]
        public void RemoteManagementServesItsPagesAndRefusesPastTheDosLimit()
        {
            string root = InstallTree.Make();
            string config = Path.Combine(root, "Config", "I2AppConfig.xml");
            // The request limit is lowered from 15 to 4, so a handful of requests reaches it.
            File.WriteAllText(config, File.ReadAllText(config).Replace("requestLimit=\"15\"", "requestLimit=\"4\""));
            // its ports (80, 9090, 9091) in a network namespace of its own, as the README runs it
            string script = "ip link set lo up; mono \"$0\" /c Config/I2AppConfig.xml >/dev/null 2>&1 & "
                + "for i in $(seq 100); do curl -sf http://127.0.0.1/ && break; sleep 0.2; done; "
                + "for p in /status /exec/noSuchJob /status/heid /status/heid; do echo \"== $p\"; curl -s -w ' %{http_code}' http://127.0.0.1$p; echo; done; "
                + "kill -TERM $!; wait $!; echo \"== exit $?\"";
            // Inside the namespace $0 is the executable. The script polls "/" up to 100 × 0.2 s
            // until it answers, requests four paths printing body and status code, then sends
            // SIGTERM and prints the exit code.
            string output = InstallTree.InNetworkNamespace(script, "SELREFEN.RemoteManagement.exe", root);
            // Splitting on "== " leaves the readiness page in answers[0], followed by one answer
            // per path and finally the exit line.
            string[] answers = output.Split(new[] { "== " }, StringSplitOptions.None);
            Assert.Contains("<h1>I2 Status</h1>", answers[0]);
            Assert.Contains("I2Service is not running", answers[1]);
            Assert.EndsWith(" 404\n", answers[2]);
            Assert.EndsWith("000001 : Test Headend 200\n", answers[3]);
            // The repeated /status/heid request is past the lowered limit and is answered "Access
            // Denied" with status 200.
            Assert.EndsWith("Access Denied 200\n", answers[4]);
            Assert.Equal("exit 0\n", answers[5]);
        }
    }
}
