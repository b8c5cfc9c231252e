/*
 * Provides a command-line client that prints usage, prints job documentation as XML (optionally
 * run through an XSLT), or sends a work request to a remote executioner over WCF net.tcp. Main
 * first calls ParseArgs, which fills the static fields that the Do* methods then read. For a
 * synchronous run, the request is rewritten to carry a temporary _OutFile parameter, that file is
 * read after Execute returns, and it is then deleted. Main catches every exception, prints it, and
 * returns -1.
 */
namespace exec
{
    using System;
    using System.Xml;
    using System.Xml.Xsl;
    using System.Xml.XPath;
    using System.Collections.Generic;
    using System.Reflection;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.ServiceModel;

    using SELREFEN.I2.WCF;
    using SELREFEN.I2.Util;

    using D = System.Diagnostics.Debug;
    using SELREFEN.I2.JobFactory;
    using SELREFEN.I2;

    enum Mode
    {
        Usage,
        Help,
        Exec,
    }

    enum Formatter
    {
        Xml,
        Text,
        User
    }

    class Program
    {
        /// <summary>
        /// Defaults to Exec, so any non-empty argument list without -help runs cmd as a job.
        /// </summary>
        static private Mode mode = Mode.Exec;
        static private bool stackTrace = false;
        static private bool async = false;
        /// <summary>
        /// Holds the last argument that matched no option: the work request in exec mode, or the
        /// filter passed to JobFactoryReflection.Document in help mode.
        /// </summary>
        static private string cmd = null;
        static private String xslFile = null;
        static private String cfgFile = null;
        /// <summary>
        /// Set only in help mode; null means FormatDoc writes the raw XML.
        /// </summary>
        static private Stream xsltStream = null;

        static void ParseArgs(string[] args)
        {
            if (args.Length == 0)
            {
                mode = Mode.Usage;
                return;
            }

            // Kept local because it only chooses xsltStream after the loop, so the order of the
            // options does not matter; -xml leaves the stream null.
            Formatter formatter = Formatter.Text;
            for (int i = 0; i < args.Length; i++)
            {
                String arg = args[i];
                if (arg == "-trace")
                {
                    stackTrace = true;
                }
                else if (arg == "-async")
                {
                    async = true;
                }
                else if (arg == "-help")
                {
                    mode = Mode.Help;
                }
                else if (arg == "-xml")
                {
                    formatter = Formatter.Xml;
                }
                else if (arg == "-text")
                {
                    formatter = Formatter.Text;
                }
                else if (arg == "-xsl:")
                {
                    formatter = Formatter.User;
                    // The stylesheet path is the following argument, and i is advanced so that
                    // path is not also taken as cmd.
                    xslFile = args[++i];
                }
                else if (arg.StartsWith("-config:", true, null))
                {
                    // note: "-config:" or "-config: " 
                    string[] toks = arg.Split(new char[] { ':' }, 2);
                    // Matching is case-insensitive. For "-config:app.cfg", toks[1] is "app.cfg";
                    // for a bare "-config:", toks[1] is empty, so the next argument is consumed as
                    // the path.
                    cfgFile = ((toks.Length < 2) || (String.IsNullOrEmpty(toks[1]))) ? args[++i] : toks[1];
                }
                else
                {
                    // A later unrecognised argument overwrites an earlier one.
                    cmd = arg;
                }
            }

            if (mode == Mode.Help)
            {
                switch (formatter)
                {
                    case Formatter.Text:
                        xsltStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("exec.jobsText.xslt");
                        break;
                    case Formatter.User:
                        xsltStream = File.OpenRead(xslFile);
                        break;
                }
            }
        }

        private static XmlDocument GetJobInfo()
        {
            List<String> assemblies = new List<String>();
            // Both assemblies are resolved against the application base directory, not the working
            // directory.
            assemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.Executioner.exe"));
            assemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.I2FSharpLib.dll"));

            XmlDocument doc = JobFactoryReflection.Document(assemblies, cmd, JobSecurityLevel.NormalUser);
            return doc;
        }

        private static void FormatDoc(XmlDocument doc)
        {
            XmlTextWriter writer = new XmlTextWriter(Console.Out);
            writer.Formatting = Formatting.Indented;
            
            if (xsltStream != null)
            {
                XslCompiledTransform transform = new XslCompiledTransform();
                transform.Load(new XmlTextReader(xsltStream));
                transform.Transform(doc, writer);
            }
            else
            {
                // With no stylesheet, only the root element is written, indented.
                doc.DocumentElement.WriteTo(writer);
            }

            Console.WriteLine();
        }
        private static void DoUsage()
        {
            Console.WriteLine("exec -help [-xml | -text | -xsl: <xsl-file> ] [<regex-filter>] [-config: <config-file>]");
            Console.WriteLine("exec [-async] <work-request>[(params)], e.g. loadPres(Flavor=K) [-config: <config-file>]");
            Console.WriteLine();
        }
        private static void DoHelp()
        {
            XmlDocument doc = GetJobInfo();
            FormatDoc(doc);
        }
        
        private static String Exec(String arg)
        {
            // create channel out to Executioner (remote)
            ChannelFactory<IExecutioner> channelFactory = new ChannelFactory<IExecutioner>(
                new NetTcpBinding(),
                new EndpointAddress(new Uri(Config.Executioner.RemotingUri)));

            IExecutioner proxy = channelFactory.CreateChannel();

            string output = "";

            if (async)
            {
                proxy.ExecuteAsync(arg);
                output = String.Format("job {0} enqueued...", arg);
            }
            else
            {
                // Matches a word followed by a parenthesised list containing no ')'; group 1 is
                // the text inside the parentheses.
                Regex m = new Regex(@"\w*\(([^\)]*)\)");

                // OutFile to dump results to.
                String outFileName = SELREFEN.Util.Toolbox.GetTempFileName(Config.VolatileRoot, "exec");

                try
                {
                    String newArg;
                    // extract params from the arg; add outfile to list of parameters
                    Match match = m.Match(arg);
                    if (!match.Success)
                    {
                        // Without parentheses, "loadPres" becomes "loadPres(_OutFile=<tmp>)".
                        newArg = String.Format("{0}(_OutFile={1})", arg, outFileName);                        
                    }
                    else
                    {
                        Group group = match.Groups[1];
                        // group.Index - 1 is the '(' position. For "loadPres(Flavor=K)", the group
                        // starts at 9, temp is "loadPres", and newArg is "loadPres(_OutFile=<tmp>,
                        // Flavor=K)"; any text after ')' is dropped.
                        String temp = arg.Substring(0, group.Index - 1);
                        String argList = arg.Substring(group.Index, group.Length);

                        newArg = String.Format("{0}(_OutFile={1}, {2})", temp, outFileName, argList);
                    }

                    proxy.Execute(newArg);
                    // The output is read only after Execute returns, relying on the service having
                    // written to _OutFile.
                    output = File.ReadAllText(outFileName);
                }
                finally
                {
                    // clean up the tmp file.
                    File.Delete(outFileName);
                }                
            }

            return output;
        }

        private static void DoExec()
        {
            // The config is loaded before Exec because Exec reads Config.Executioner.RemotingUri
            // and Config.VolatileRoot; help mode never loads it.
            if (!String.IsNullOrEmpty(cfgFile))
            {
                // note: code can trigger exceptions; should be thrown onward
                Config.LoadConfigFile(cfgFile);
            }

            String result = Exec(cmd);
            // An empty result, such as from async mode with an empty message or an empty out file,
            // prints nothing.
            if (result.Length > 0)
            {
                Console.WriteLine();
                Console.WriteLine(result);
                Console.WriteLine();
            }
        }

        static int Main(string[] args)
        {
            int status = 0;

            try
            {
                ParseArgs(args);

                switch (mode)
                {
                    case Mode.Usage:
                        DoUsage();
                        break;
                    case Mode.Help:
                        DoHelp();
                        break;
                    case Mode.Exec:
                        DoExec();
                        break;
                }
            }
            catch(Exception e)
            {
                // Any exception from parsing, config loading, the service call or file access ends
                // the run with status -1; -trace prints the full exception instead of just its
                // message.
                status = -1;
                if (stackTrace)
                {
                    Console.WriteLine(e);
                }
                else
                {
                    Console.WriteLine(e.Message);
                }
                Console.WriteLine();
            }
            return status;
        }
    }
}
