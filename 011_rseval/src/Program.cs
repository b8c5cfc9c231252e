/*
 * Loads each XML ruleset file named on the command line, fetches the data documents listed under
 * its DataRefs, evaluates the ruleset against them and prints the resulting element. Flags are
 * parsed before any file is touched and only set the static fields resultName and debug, so they
 * apply to every file wherever they appear. Init must run before Process because it loads the
 * configuration, sets the root path, and fills the writer settings and schema list used later. A
 * failure in one file is caught and printed so the next file still runs, but Error ends the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using SELREFEN.I2.Rulesets;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.Util;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;

namespace rseval
{
	class Program
	{
		static void Main(string[] args)
		{
			Run(args);
		}

		static void Run(string[] args)
		{
			// A null list means no arguments or an unknown flag; usage is printed and no
			// configuration is loaded.
			var argList = ParseArgs(args);
			if (argList == null)
			{
				PrintUsage();
				return;
			}

			Init();
			foreach (var fname in argList)
			{
				ProcessFile(fname);
			}
		}

		static void ProcessFile(string fname)
		{
			try
			{
				Process(fname);
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
				// The full exception, with stack trace, is shown only when -dbg was given.
				Debug("\n{0}\n", exc);
			}

			Console.WriteLine();
		}

		static void Process(string fname)
		{
			Console.WriteLine("{0}:", fname);
			XmlDocument doc = SELREFEN.SE.Util.SETools.LoadXmlDocument(fname, xsds);

			string resultXPath = "//Ruleset/Rule/" + resultName;

			// Requires at least one Rule with a child named resultName; for example,
			// "-result:Action" needs //Ruleset/Rule/Action. Error exits the process, so any
			// remaining files are skipped.
			if (doc.DocumentElement.SelectSingleNode(resultXPath) == null)
			{
				Console.WriteLine("'{0}' is not a valid result element tag name", resultName);
				PrintUsage();
				Error("");
			}

			var dal = new DataAccessLayer();
			var cfg = ProductConfig.LoadConfig(new List<string>(), DataViewTimes.BuildDataViewTimes(), dal);
			var data = LoadData(doc, cfg, dal);
			// The ruleset is disposed once evaluation is done.
			using (var ruleset = XmlParser.parseRulesetXmlDoc<XmlElement>(doc, resultName, node => node as XmlElement))
			{
				var result = ruleset.Evaluate(data);
				if (result == null)
					Console.WriteLine("no rules evaluate to true");
				else
					Console.WriteLine(PrintXml(result));
			}
		}

		static string resultName = "Result";
		static bool debug = false;
		static XmlWriterSettings xmlSettings = new XmlWriterSettings();

		static List<string> ParseArgs(string[] arguments)
		{
			if (arguments.Length == 0)
				return null;

			var args = new List<string>(arguments);
			// Anything starting with '-' counts as a flag, so a path beginning with '-' is never
			// treated as a file.
			var flags = args.FindAll(e => e.StartsWith("-"));

			var argList = args.FindAll(e => !e.StartsWith("-"));

			if (!ProcessFlags(flags))
				return null;

			return argList;
		}

		static bool ProcessFlags(List<String> flags)
		{
			foreach (var flag in flags)
			{
				// "-result:Action" splits into "-result" and "Action".
				var flagvals = flag.Split(':');

				var option = flagvals[0];
				var optval = (flagvals.Length > 1) ? flagvals[1] : null;

				if (option == "-dbg")
				{
					Console.WriteLine();
					debug = true;
				}
				else if (option == "-result")
				{
					resultName = flagvals[1];
				}
				else
				{
					Console.WriteLine("invald flag {0}", option);
					return false;
				}
			}

			return true;
		}

		static void Init()
		{
			Config.LoadConfigFile(Toolbox.GetFilePath(ConfigurationManager.AppSettings["I2AppConfig"]));
			Toolbox.SetRoot(Config.RootPath);

			xmlSettings.Indent = true;
			xmlSettings.OmitXmlDeclaration = true;

			xsds = new string[0];
		}

		/*
		 * Print the program usage info.
		 */
		static void PrintUsage()
		{
			Console.WriteLine();
			Console.WriteLine("USAGE: rseval <rule-set-path> [<result-tag-name>]");
		}

		static string[] xsds;

		static void Debug(string fmt, params object[] args)
		{
			if (!debug)
				return;
			Console.WriteLine(fmt, args);
			Console.WriteLine();
		}

		static void Error(string fmt, params object[] args)
		{
			Console.WriteLine(fmt, args);
			Console.WriteLine();
			Environment.Exit(-1);
		}

		static string PrintXml(XmlElement elem)
		{
			var str = new StringBuilder();
			using (var wr = XmlWriter.Create(str, xmlSettings))
			{
				elem.WriteTo(wr);
			}

			return str.ToString();
		}

		static Dictionary<String, XmlDocument> LoadData(XmlDocument doc, ProductConfig cfg, DataAccessLayer dal)
		{
			var data = new Dictionary<string, XmlDocument>();

			// Every Ref is built into a DataRef first, then loaded in a second pass.
			var xmlDataRefs = doc.DocumentElement.SelectNodes("//DataRefs/Ref");
			if (xmlDataRefs == null)
				return data;

			var list = new List<DataRef>();
			foreach (XmlNode xmlRef in xmlDataRefs)
			{
				list.Add(DataRef.CreateFromNode(xmlRef));
			}

			foreach (var dataRef in list)
			{
				cfg.LoadData(dataRef, dal);
				Debug("data: {0} = {1}", dataRef.Key, dataRef.Data == null ? null : PrintXml(dataRef.Data.DocumentElement));
				// Entries are keyed by Name, so a later Ref with the same Name replaces the
				// earlier one.
				data[dataRef.Name] = dataRef.Data;
			}

			return data;
		}

	}
}
