/*
 * Command-line entry point that provisions either global data for a universe or headend-specific
 * data through the Wcf helper class. Main splits the arguments into dash-prefixed flags and plain
 * names, and ParseArgs turns them into static fields. A mode switch then runs the matching Wcf
 * calls. Except in query mode a service host is started on the local IP first, and the finally
 * block closes Wcf.serviceHost if it is set. A second thread prints a dot every half second until
 * Main clears the shared isRunning field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SELREFEN.Util.Logging;

namespace prov
{
    internal class Program
    {
        /// <summary>
        /// Shared with the DotPrinter thread, whose loop ends once Main's finally block sets this
        /// to false.
        /// </summary>
        private static bool isRunning = true;
        internal static string CurrentDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A -t flag overrides this and also copies the value into Wcf.TIMEOUT.
        /// </summary>
        internal static double timeout = 10;
        /// <summary>
        /// Stays ALL unless -m, -c or -d is given; when several are given, the last one wins.
        /// </summary>
        private static Wcf.GlobalType globalType = Wcf.GlobalType.ALL;

        private static string headendId;
        private static string remoteIp;
        private static string localIp;
        private static string universe;
        private static ProvType provType;

        private static void Main(string[] args)
        {
            try
            {
                Log.AddHandler(new LogFileLogHandler(@"Logs/prov", "log", 24, 10));

                // Any argument starting with "-" counts as a flag, so a value such as "-5" lands
                // here and ParseArgs rejects it as unknown.
                var flags = args.ToList().FindAll(f => f.StartsWith("-"));
                var names = args.ToList().FindAll(f => !f.StartsWith("-"));

                // Returning here still runs the finally block, so "Finished" is logged even though
                // no thread or server was started.
                if (!ParseArgs(flags, names))
                {
                    Logger.Info("Could not parse args");
                    return;
                }

                // A thread created this way is a foreground thread, so the process cannot exit
                // until isRunning is cleared.
                var t = new Thread(DotPrinter);
                t.Start();

                Logger.Info("Starting {0} Prov Type from {1}", provType, CurrentDirectory);

                // Query mode only prints usage, so it needs no listening service.
                if (provType != ProvType.QUERY)
                {
                    Wcf.StartServer(localIp);
                }

                Wcf.TEMP_FOLDER = Path.Combine(CurrentDirectory, "Volatile");

                switch (provType)
                {
                    case ProvType.GLOBAL:
                        Wcf.BootstrapFlag(universe);
                        Wcf.CallProvisionerGlobal(localIp, remoteIp, universe, globalType);
                        break;
                    case ProvType.HEADEND:
                        // The server's reply may differ from the requested id, and every later
                        // call uses the returned id.
                        string hid = Wcf.GetHeadendId(localIp, remoteIp, headendId);
                        Logger.Info("Sent HeadendId {0}, Got back HeadendId {1}", headendId, hid);
                        Wcf.BootstrapStarBundle(hid);
                        Wcf.CallProvisionerHeadend(localIp, remoteIp, hid);
                        break;
                    case ProvType.QUERY:
                        PrintUsage();
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            finally
            {
                // Runs on success, failure or early return, so the service host is closed whenever
                // it was created.
                if (Wcf.serviceHost != null)
                {
                    Logger.Info("Closing Service");
                    Wcf.serviceHost.Close();
                    Logger.Info("Closed Service");
                }

                Logger.Info("Finished");
                // Without this, the foreground dot thread would keep the process running after
                // Main returns.
                isRunning = false;
                Logger.Info("Finished provisioning...");
            }
        }

        #region Helpers

        private enum ProvType { HEADEND, GLOBAL, QUERY }

        /// <summary>
        /// Mode words are read before any flag, so "-q" forces QUERY wherever it appears. When both
        /// "universe" and "headend" are given, HEADEND wins because it is checked second. Names
        /// that no flag consumes are ignored.
        /// </summary>
        private static bool ParseArgs(IList<string> flags, IList<string> names)
        {
            // With no mode word, the tool falls back to printing usage.
            provType = ProvType.QUERY;

            if (names.Remove("universe"))
            {
                provType = ProvType.GLOBAL;
            }

            if (names.Remove("headend"))
            {
                provType = ProvType.HEADEND;
            }

            // Flags and values are paired in order: each flag that takes a value takes the next
            // remaining name, so "-m -h 5" gives "-h" the "5".
            var n = 0;
            for (var i = 0; i < flags.Count; i++)
            {
                var f = flags[i];

                switch (f)
                {
                    case "-h":
                    case "-H":
                        // Too few names makes this index fail; the exception reaches Main's catch
                        // and is logged.
                        headendId = names[n++];
                        break;
                    case "-l":
                    case "-L":
                        localIp = names[n++];
                        break;
                    case "-r":
                    case "-R":
                        remoteIp = names[n++];
                        break;
                    case "-u":
                    case "-U":
                        universe = names[n++];
                        break;
                    case "-q":
                    case "-Q":
                        provType = ProvType.QUERY;
                        break;
                    case "-t":
                    case "-T":
                        // A value that is not a number throws here and is logged by Main's catch.
                        timeout = Convert.ToDouble(names[n++]);
                        Wcf.TIMEOUT = timeout;
                        break;
                    case "-m":
                    case "-M":
                        globalType = Wcf.GlobalType.MANAGED;
                        break;
                    case "-c":
                    case "-C":
                        globalType = Wcf.GlobalType.CONTENT;
                        break;
                    case "-d":
                    case "-D":
                        globalType = Wcf.GlobalType.DATA;
                        break;
                    default:
                        Logger.Info("Unknown argument {0}", f);
                        // One unrecognised flag rejects the whole command line, even if the other
                        // flags are valid.
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shown only in query mode, which also covers a run with no mode word.
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("Usage: ");
            Console.WriteLine("prov universe|headend [flags]");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("List of possible flags: ");
            Console.WriteLine("-h or -H for Headend Id");
            Console.WriteLine("-l or -L for Local Ip");
            Console.WriteLine("-r or -R for Remote Ip");
            Console.WriteLine("-u or -U for Universe");
            Console.WriteLine("-q or -Q for testing the Provisioning Flag (undocumented)");
            Console.WriteLine("-t or -T for changing the connection timeout (default is 10 minutes");
            Console.WriteLine("-m or -M for calling only Managed global function");
            Console.WriteLine("-c or -C for calling only Content global function");
            Console.WriteLine("-d or -D for calling only Data global function");
            Console.WriteLine(" these flags can be in any order and either case");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("There are two modes of operation for this script");
            Console.WriteLine("1) Provisioning Global Data");
            Console.WriteLine("     Example: prov universe -u Domestic_Universe -l <YourLocalIp> -r <IpOfTheProvServer>");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("2) Provisioning Headend-Specific Data");
            Console.WriteLine("     Example: prov headend -h <HeadendId> -l <YourLocalIp> -r <IpOfTheProvServer>");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Generally, Global provisioning should be done first, then followed by the headend-specific provisioning");
            Console.WriteLine("");
            Console.WriteLine("");
        }

        //Does what it looks like ;)
        private static void DotPrinter()
        {
            Console.WriteLine("");
            while (isRunning)
            {
                // The flag is checked only every 500 ms, so one more dot may appear after Main has
                // finished.
                Thread.Sleep(500);
                Console.Write(".");
            }
        }
        #endregion
    }
}
