/*
 * Reads an IRD's IP address from an XML config file, queries the device through an IrdInterface,
 * and can copy its Eb/No and signal quality into performance counters and print device properties.
 * Main first parses the arguments into static flags, then loads the address, builds the interface
 * with or without a named NIC and port, and runs the counter steps followed by each property query
 * in a fixed order. After each device read, reportAnyError turns the interface's ErrorInfo text
 * into an exception. Main catches any exception, prints it, and exits with code 1.
 */
using System;
using System.Linq;

namespace IRDMonitor
{
    class Program
    {
        /// <summary>
        /// The values are lowercase because getOptions lowercases each argument before matching.
        /// They are constants so they can serve as switch case labels.
        /// </summary>
        private const string verboseConst = @"-verbose";
        private const string firmwareConst = @"-firmwareversion";
        private const string updateConst = @"-updatecounters";
        private const string displayEbnoConst = @"-ebno";
        private const string displaySignalConst = @"-signal";
        private const string displayConst = @"-display";
        private const string modelConst = @"-model";
        private const string unitAddrConst = @"-unitaddr";
        private const string channelConst = @"-channel";
        private const string uptimeConst = @"-uptime";
        private const string nicNameConst = @"-nicname";
        private const string nicPortConst = @"-nicport";
        private const string disableSourceCheckConst = @"-disablesourcecheck";

        /// <summary>
        /// getOptions sets these fields once, and the later steps only read them. Every flag starts
        /// off except replySourceCheck.
        /// </summary>
        private static bool verbose = false;
        private static bool showFirmwareVersion = false;
        private static bool updateCounters = false;
        private static bool displayCounters = false;
        private static bool showModel = false;
        private static bool showUnitAddr = false;
        private static bool showChannel = false;
        private static bool showUptime = false;
        private static bool showEbno = false;
        private static bool showSignal = false;
        /// <summary>
        /// This is passed to the IrdInterface constructor negated, so -disablesourcecheck turns
        /// that argument to true.
        /// </summary>
        private static bool replySourceCheck = true;
        private static bool anfEnabled = false;
        private static string irdIpAddress = string.Empty;
        private static string nicName = string.Empty;
        /// <summary>
        /// 161 is the standard SNMP port. It is used only when a NIC name is given.
        /// </summary>
        private static int nicPort = 161;
        private static string ANFConfigPath = System.IO.Path.Combine(SELREFEN.I2.Util.Config.ConfigRoot, "ANFConfig.xml");

        static void Main(string[] args)
        {
            try
            {
                // Parsing must run first because the interface construction below reads nicName,
                // nicPort, replySourceCheck and verbose.
                getOptions(args);
                getIRDIpAddress();
                SELREFEN.SE.SNMP.IrdInterface irdInterface = null;
                // An empty nicName selects the two-argument constructor. Otherwise the NIC name
                // and port are passed as well.
                if (string.IsNullOrEmpty(nicName))
                {
                    irdInterface = new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, !replySourceCheck);
                    if (verbose)
                    {
                        Console.WriteLine(
                            "IrdInterface configured. Check reply source IP = {0}", replySourceCheck.ToString());
                    }
                }
                else
                {
                    irdInterface =
                        new SELREFEN.SE.SNMP.IrdInterface(irdIpAddress, nicName, nicPort, false, !replySourceCheck);
                    if (verbose)
                    {
                        Console.WriteLine("IrdInterface configured for NIC {0} port {1}, 'Check reply source IP' = {2}.",
                                            nicName, nicPort, replySourceCheck.ToString());
                    }
                }
                // Construction problems show up in ErrorInfo rather than as exceptions, so they
                // are checked here before any reads.
                reportAnyError(irdInterface);

                SELREFEN.Util.Performance.PerformanceCounterManager pcm = SELREFEN.Util.Performance.PerformanceCounterManager.Instance;

                // Both counter steps run whatever flags are set, so the device is always read for
                // Eb/No and signal quality. processCounter then decides what is written and
                // printed.
                SetEbnoPerformanceCounter(pcm, irdInterface);

                SetSignalQualityPerformanceCounter(pcm, irdInterface);

                // Output lines appear in this call order (firmware, model, channel, unit address,
                // uptime), whatever order the options were given in.
                getFirmwareVersion(irdInterface);
                getModel(irdInterface);
                getChannel(irdInterface);
                getUnitAddress(irdInterface);
                getUptime(irdInterface);
            }
            catch (Exception ex)
            {
                // With -verbose the full exception, including the stack trace, is printed.
                // Otherwise only the message is shown.
                if (verbose)
                {
                    System.Console.WriteLine(ex.ToString());
                }
                else
                {
                    System.Console.WriteLine(ex.Message);
                }
                System.Environment.Exit(1);
            }            
        }

        /// <summary>
        /// Any non-empty ErrorInfo becomes an exception that ends the run through Main's catch. A
        /// retry-exhaustion message gets an extra hint appended before it is thrown.
        /// </summary>
        private static void reportAnyError(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (irdInterface.ErrorInfo != string.Empty)
            {
                if (irdInterface.ErrorInfo.Contains("Request has reached maximum retries"))
                {
                    irdInterface.ErrorInfo += " IRD is not responding.";
                }
                throw new Exception(irdInterface.ErrorInfo);
            }
        }

        /// <summary>
        /// The display, update and show steps are independent. Example: with -updatecounters and
        /// -display, a current value of 10 and an update of 42 print "Current … = 10" and then
        /// "Updated … = 42". With only -signal or -ebno, just the bare value is printed.
        /// </summary>
        private static void processCounter(System.Diagnostics.PerformanceCounter counter, long? updateValue, bool showValue)
        {
            if (displayCounters)
            {
                long currentValue = counter.RawValue;
                Console.WriteLine("Current {0} = {1}", counter.CounterName, currentValue);
            }
            // A null updateValue means the device gave nothing, so the counter keeps its old
            // value.
            if (updateCounters && false == (updateValue == null))
            {
                counter.RawValue = (long)updateValue;
                if (displayCounters)
                {
                    Console.WriteLine("Updated {0} = {1}", counter.CounterName, counter.RawValue);
                }
            }
            // display counter only
            if (showValue && false == displayCounters)
            {
                // This reads RawValue after any update, so it shows the newly written value.
                Console.WriteLine("{0}", counter.RawValue);
            }
        }

        private static void SetSignalQualityPerformanceCounter(SELREFEN.Util.Performance.PerformanceCounterManager pcm,
                                                    SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            long? inputSQ = null;
            // The device read and its error check sit outside the try, so a device error aborts
            // the run instead of being swallowed below.
            inputSQ = irdInterface.SignalQuality;
            reportAnyError(irdInterface);
            // Failures getting or writing the counter are logged only in verbose mode, and the
            // program goes on to the next step.
            try
            {
                System.Diagnostics.PerformanceCounter counter = pcm.GetCounter(
                    SELREFEN.I2.Util.Config.PerfCtIRDSignalQuality, SELREFEN.I2.Util.Config.PerfCtI2ClientCategory);
                processCounter(counter, inputSQ, showSignal);
            }
            catch (Exception ex)
            {
                if (verbose)
                {
                    System.Console.WriteLine("Exception accessing Performance counter {0}: {1}",
                        SELREFEN.I2.Util.Config.PerfCtIRDSignalQuality, ex.ToString());
                }
            }

        }
        /// <summary>
        /// Each get method does nothing unless its flag is set. It substitutes "Not Found." for an
        /// empty result and adds a label only in verbose mode.
        /// </summary>
        private static void getFirmwareVersion(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (showFirmwareVersion)
            {
                string firmware = irdInterface.FirmwareVersion;
                reportAnyError(irdInterface);
                if (firmware == string.Empty)
                {
                    firmware = "Not Found.";
                }
                if (verbose)
                {
                    System.Console.WriteLine("IRD Firmware Version = '{0}'", firmware);
                }
                else
                {
                    System.Console.WriteLine(firmware);
                }
            }
        }
        private static void getModel(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (showModel)
            {
                string model = irdInterface.ModelName;
                reportAnyError(irdInterface);
                if (model == string.Empty)
                {
                    model = "Not Found.";
                }
                if (verbose)
                {
                    System.Console.WriteLine("IRD model = '{0}'", model);
                }
                else
                {
                    System.Console.WriteLine(model);
                }
            }
        }
        private static void getUnitAddress(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (showUnitAddr)
            {
                string unitAddr = irdInterface.UnitAddress;
                reportAnyError(irdInterface);
                if (unitAddr == string.Empty)
                {
                    unitAddr = "Not Found.";
                }
                if (verbose)
                {
                    System.Console.WriteLine("IRD unit address = '{0}'", unitAddr);
                }
                else
                {
                    System.Console.WriteLine(unitAddr);
                }
            }
        }
        private static void getChannel(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (showChannel)
            {
                // The "Not Found." check below applies only if ToString on the channel value
                // returns an empty string.
                string channel = irdInterface.Channel.ToString();
                reportAnyError(irdInterface);
                if (channel == string.Empty)
                {
                    channel = "Not Found.";
                }
                if (verbose)
                {
                    System.Console.WriteLine("IRD current channel = '{0}'", channel);
                }
                else
                {
                    System.Console.WriteLine(channel);
                }
            }
        }
        private static void getUptime(SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            if (showUptime)
            {
                // Unlike the other properties, an empty uptime is printed as is, with no "Not
                // Found." substitution.
                string uptime = irdInterface.Uptime;
                reportAnyError(irdInterface);
                if (verbose)
                {
                    System.Console.WriteLine("IRD uptime = '{0}'", uptime);
                }
                else
                {
                    System.Console.WriteLine("{0}", uptime);
                }
            }
        }

        private static void SetEbnoPerformanceCounter(SELREFEN.Util.Performance.PerformanceCounterManager pcm,
                                                SELREFEN.SE.SNMP.IrdInterface irdInterface)
        {
            long? currentEbno = null;
            currentEbno = irdInterface.EbNo;
            reportAnyError(irdInterface);
            try
            {
                System.Diagnostics.PerformanceCounter counter = pcm.GetCounter(
                    SELREFEN.I2.Util.Config.PerfCtIRDEbNo, SELREFEN.I2.Util.Config.PerfCtI2ClientCategory);
                // Values up to 99 pass through, and larger ones are divided by 10 with integer
                // division: 85 stays 85, and 125 becomes 12. A null EbNo fails the comparison and
                // the division gives null, so the counter is not updated.
                long? inputEbno = (currentEbno <= 99 ? currentEbno : currentEbno / 10);
                processCounter(counter, inputEbno, showEbno);
            }
            catch (Exception ex)
            {
                if (verbose)
                {
                    System.Console.WriteLine("Exception accessing Performance counter {0}: {1}",
                        SELREFEN.I2.Util.Config.PerfCtIRDEbNo, ex.ToString());
                }
            }
        }

        /// <summary>
        /// A missing config file exits with code 2 directly, bypassing Main's catch and its exit
        /// code 1.
        /// </summary>
        private static void getIRDIpAddress()
        {
            System.Xml.XmlDocument configDocument = new System.Xml.XmlDocument();
            if (! System.IO.File.Exists(ANFConfigPath))
            {
                Console.WriteLine("No IRD definition.");
                Environment.Exit(2);
            }
            // read the ANFConfig.xml file
            configDocument.Load(ANFConfigPath);

            // check if 'ANF' is enabled
            System.Xml.XmlNode node = configDocument.SelectSingleNode("ANFConfig/EnableANF");
            // A missing EnableANF node leaves anfEnabled false, which leads to the "ANF Disabled"
            // exception below.
            if (null != node)
            {
                // XmlConvert.ToBoolean accepts "true", "false", "1" or "0". Any other text throws
                // a FormatException, which Main reports.
                anfEnabled = System.Xml.XmlConvert.ToBoolean(node.InnerText);
            }
            if (! anfEnabled)
            {
                throw new Exception("ANF Disabled");
            }

            // Get the IRD IP address
            System.Xml.XmlNode ipNode = configDocument.SelectSingleNode("ANFConfig/IpAddress");
            if (null == ipNode)
            {
                throw new Exception("No IRD IpAddress defined in ANFConfig.");
            }

            // The inner text is stored as is, with no format check, and is passed unchanged to
            // IrdInterface.
            irdIpAddress = ipNode.InnerText;
        }

        private static void showOptions()
        {
            // The usage line lists all thirteen options but does not show that -nicname and
            // -nicport each take a value.
            System.Console.WriteLine(
                "usage: IRDMonitor {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11} {12}",
                verboseConst, displayConst, firmwareConst, updateConst,
                displayEbnoConst, displaySignalConst, modelConst, unitAddrConst, channelConst, uptimeConst,
                nicNameConst, nicPortConst, disableSourceCheckConst);
        }

        private static void getOptions(string[] args)
        {
            // Running with no arguments prints the usage line and exits with code 1.
            if (args.Length < 1)
            {
                showOptions();
                Environment.Exit(1);
            }
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].ToLower();
                // verbose is set inside this loop, so only the options after -verbose are echoed.
                if (verbose)
                {
                    System.Console.WriteLine("Verifying option {0}", option);
                }
                switch (option)
                {
                    case verboseConst:
                        verbose = true;
                        // The assembly version is printed each time -verbose appears.
                        string str = System.Reflection.Assembly.GetExecutingAssembly().
                                        GetName().Version.ToString();
                        System.Console.WriteLine("IRDMonitor version {0}", str);
                        break;
                    case firmwareConst:
                        showFirmwareVersion = true;
                        break;
                    case updateConst:
                        updateCounters = true;
                        break;
                    case displayConst:
                        displayCounters = true;
                        break;
                    case displayEbnoConst:
                        showEbno = true;
                        break;
                    case displaySignalConst:
                        showSignal = true;
                        break;
                    case modelConst:
                        showModel = true;
                        break;
                    case unitAddrConst:
                        showUnitAddr = true;
                        break;
                    case channelConst:
                        showChannel = true;
                        break;
                    case uptimeConst:
                        showUptime = true;
                        break;
                    case nicNameConst:
                        // The option consumes the next argument as its value. If it is the last
                        // argument, indexing past the end throws, and Main reports the exception.
                        nicName = args[++i];
                        break;
                    case nicPortConst:
                        // A non-numeric port makes Convert.ToInt32 throw, which ends the run
                        // through Main's catch.
                        nicPort = Convert.ToInt32(args[++i]);
                        break;
                    case disableSourceCheckConst:
                        replySourceCheck = false;
                        break;
                    // Any unrecognised option prints the usage line and exits with code 1, even if
                    // valid options came before it.
                    default:
                        showOptions();
                        Environment.Exit(1);
                        break;
                }
            }
        }
    }
}
