// Stand-in for the real-time 3D render engine ("Galvavik") that the render controller (028) drives.
// It is not a renderer: it listens on a TCP port of this machine, takes the commands the render
// controller sends ("<number> <command>\0", answered "<number> <answer>\0"; number -1 gets no
// answer), keeps the tree of nodes the commands name and logs every command, so that a run can be
// read. Commands are "<path> <VERB> [arguments]", the path's parts joined by '*'; a part "#<id>"
// is the node with that id wherever it is. SET stores the value, GET answers it (or the node's
// "#<id>"), ADD adds a child and LOAD a new instance of the scene named by the path (under SCENE),
// both answering "#<id>"; COPY <path> copies the node under the other path; UNLOAD and DELETE
// remove it; other verbs (INVOKE, CONTINUE, SHOW, GOTO_TRIO ...) are only logged. Missing nodes of
// a path are created, except for COPY, UNLOAD and DELETE, which answer "ERROR" for them, as does a
// path through a "#<id>" that is gone.
// "T<hh:mm:ss:ff> <command>" runs the command at that UTC time of day (30 frames a second) and
// answers "T<hh:mm:ss:ff> <command number>"; "MAIN*GLOBAL*TIMED_COMMAND DELETE <number>" drops a
// timed command that has not run yet.
//   mono GalvavikEngine.exe [port]     (port 6100 unless given; the log goes to stdout)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalvavikEngine
{
    public class Node
    {
        public int Id;
        public string Name;
        public string Value;
        public Node Parent;
        public List<Node> Children = new List<Node>();
    }

    public class TimedCommand
    {
        public int Number;
        public DateTime Due;
        public string Command;
    }

    public class Engine
    {
        private static readonly Regex timed = new Regex(@"^T(\d+):(\d+):(\d+):(\d+) +(.*)$", RegexOptions.Singleline);
        private readonly object locker = new object();
        private readonly Dictionary<int, Node> nodes = new Dictionary<int, Node>();
        private readonly Node root;
        private readonly List<TimedCommand> pending = new List<TimedCommand>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<string> log = new List<string>();
        private readonly TextWriter logWriter;
        private TcpListener listener;
        private int nextId;
        private int nextTimedCommand;
        private int sessions;
        private bool running;

        public Engine(int port, TextWriter logWriter)
        {
            this.logWriter = logWriter;
            root = NewNode(null, "");
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public IList<string> Log { get { lock (locker) return log.ToList(); } }

        public IList<TimedCommand> PendingTimedCommands { get { lock (locker) return pending.ToList(); } }

        public void Start()
        {
            running = true;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(RunTimedCommands) { IsBackground = true }.Start();
            Write("listening on port {0}", Port);
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
            DropClients();
        }

        /// <summary>
        /// Closes the connections of the render controllers, as an engine restart would.
        /// </summary>
        public void DropClients()
        {
            lock (locker)
            {
                foreach (TcpClient c in clients) c.Close();
                clients.Clear();
            }
        }

        /// <summary>
        /// The value at a path (as GET answers), or null when there is no such node.
        /// </summary>
        public string Get(string path)
        {
            lock (locker)
            {
                Node n = Find(path, false);
                return n == null ? null : (n.Value ?? "#" + n.Id);
            }
        }

        public string Execute(string command)
        {
            lock (locker)
            {
                Match m = timed.Match(command);
                if (m.Success)
                {
                    DateTime now = DateTime.UtcNow;
                    DateTime due = now.Date.Add(new TimeSpan(0, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value) * 1000 / 30));
                    if (due < now.AddHours(-12)) due = due.AddDays(1);
                    else if (due > now.AddHours(12)) due = due.AddDays(-1);
                    TimedCommand t = new TimedCommand { Number = ++nextTimedCommand, Due = due, Command = m.Groups[5].Value };
                    pending.Add(t);
                    return string.Format("T{0}:{1}:{2}:{3} {4}", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, t.Number);
                }

                string[] parts = command.Split(new char[] { ' ' }, 3);
                if (parts.Length < 2) return "ERROR bad command";
                string path = parts[0], verb = parts[1], args = parts.Length > 2 ? parts[2] : "";
                try
                {
                    return Execute(path, verb, args);
                }
                catch (Exception e)
                {
                    return "ERROR " + e.Message;
                }
            }
        }

        private string Execute(string path, string verb, string args)
        {
            if (path == "MAIN*GLOBAL*TIMED_COMMAND" && verb == "DELETE")
                return pending.RemoveAll(t => t.Number.ToString() == args) > 0 ? "" : "ERROR no timed command " + args;
            Node n = Find(path, verb != "COPY" && verb != "DELETE" && verb != "UNLOAD");
            if (n == null && verb != "LOAD") return "ERROR no " + path;
            switch (verb)
            {
                case "SET":
                    n.Value = args;
                    return "";
                case "GET":
                    return n.Value ?? "#" + n.Id;
                case "ADD":
                    return "#" + NewNode(n, args).Id;
                case "LOAD":
                    return "#" + NewNode(Find("SCENE", true), path.Substring(path.IndexOf('*') + 1)).Id;
                case "COPY":
                    return "#" + Copy(n, Find(args.Split(' ')[0], true)).Id;
                case "DELETE":
                case "UNLOAD":
                    if (n == root) return "ERROR no " + path;
                    Remove(n);
                    return "";
                default:
                    return "";
            }
        }

        private Node NewNode(Node parent, string name)
        {
            Node n = new Node { Id = nextId++, Name = name, Parent = parent };
            nodes[n.Id] = n;
            if (parent != null) parent.Children.Add(n);
            return n;
        }

        private Node Copy(Node from, Node parent)
        {
            Node n = NewNode(parent, from.Name);
            n.Value = from.Value;
            foreach (Node c in from.Children.ToList()) Copy(c, n);
            return n;
        }

        private void Remove(Node n)
        {
            foreach (Node c in n.Children.ToList()) Remove(c);
            nodes.Remove(n.Id);
            n.Parent.Children.Remove(n);
        }

        private Node Find(string path, bool create)
        {
            Node n = root;
            foreach (string part in path.Split('*'))
            {
                int id;
                Node next = part.StartsWith("#") && int.TryParse(part.Substring(1), out id) ? (nodes.ContainsKey(id) ? nodes[id] : null) : n.Children.Find(c => c.Name == part);
                if (next == null && create && !part.StartsWith("#")) next = NewNode(n, part);
                if (next == null) return null;
                n = next;
            }
            return n;
        }

        private void Write(string format, params object[] args)
        {
            string line = DateTime.UtcNow.ToString("HH:mm:ss.fff ") + string.Format(format, args);
            lock (locker)
            {
                log.Add(line);
                if (logWriter != null)
                {
                    logWriter.WriteLine(line);
                    logWriter.Flush();
                }
            }
        }

        private void Accept()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                int session;
                lock (locker)
                {
                    clients.Add(client);
                    session = ++sessions;
                }
                Write("session {0}: connected from {1}", session, client.Client.RemoteEndPoint);
                new Thread(() => Serve(client, session)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, int session)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                MemoryStream message = new MemoryStream();
                for (int b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
                {
                    if (b != 0)
                    {
                        message.WriteByte((byte)b);
                        continue;
                    }
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    int space = text.IndexOf(' ');
                    string number = space < 0 ? text : text.Substring(0, space);
                    string command = space < 0 ? "" : text.Substring(space + 1);
                    string answer = Execute(command);
                    Write("session {0}: {1} {2} => {3}", session, number, command, answer);
                    if (number != "-1")
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(number + " " + answer + "\0");
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
            Write("session {0}: closed", session);
        }

        private void RunTimedCommands()
        {
            while (running)
            {
                List<TimedCommand> due;
                lock (locker)
                {
                    due = pending.Where(t => t.Due <= DateTime.UtcNow).OrderBy(t => t.Due).ThenBy(t => t.Number).ToList();
                    pending.RemoveAll(due.Contains);
                }
                foreach (TimedCommand t in due)
                {
                    Write("timed command {0} runs: {1} => {2}", t.Number, t.Command, Execute(t.Command));
                }
                Thread.Sleep(10);
            }
        }

        public static int Main(string[] args)
        {
            Engine engine = new Engine(args.Length > 0 ? int.Parse(args[0]) : 6100, Console.Out);
            engine.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
