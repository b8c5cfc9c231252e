/*
 * Tests IrdInterface against a local SNMP agent that listens on a free port and serves a fixed
 * list of "OID, type, value" rows. Each test builds the address from agent.Port and closes the
 * agent in finally. The tests cover reading values, setting the channel behind the Permission
 * flag, finding the model, reading octets as hex, and saving and verifying a MIB walk.
 */
using System;
using System.IO;
using System.Linq;
using IrdAgent;
using SELREFEN.SE.SNMP;
using Xunit;

namespace SELREFEN.Tests.Snmp
{
    public class IrdInterfaceTests
    {
        /// <summary>
        /// Six rows, shared by the tests. The first test maps the Integer32 values 12, 87 and 125
        /// to Channel, SignalQuality and EbNo.
        /// </summary>
        private static readonly string[] dsr =
        {
            "1.3.6.1.4.1.1166.1.621.3.1.2.0, Integer32, 12",
            "1.3.6.1.4.1.1166.1.621.11.6.0, Integer32, 12",
            "1.3.6.1.4.1.1166.1.621.11.8.0, Integer32, 87",
            "1.3.6.1.4.1.1166.1.621.11.10.0, Integer32, 125",
            "1.3.6.1.4.1.1166.1.621.14.2.0, OctetString, DSR-4410",
            "1.3.6.1.4.1.1166.1.621.9.1.1.0, IpAddress, 10.0.0.7",
        };

        [Fact]
        public void ReadsAndTunesTheReceiver()
        {
            SnmpAgent agent = new SnmpAgent(0, dsr);
            try
            {
                IrdInterface ird = new IrdInterface("127.0.0.1:" + agent.Port);
                Assert.Equal(new object[] { "DSR-4410", 125, 87, 12 }, new object[] { ird.ModelName, ird.EbNo, ird.SignalQuality, ird.Channel });
                // Without Permission the set is refused and ErrorInfo gives the reason. The same
                // set succeeds after Permission is turned on.
                ird.Channel = 42;
                Assert.Equal("No permission to set values", ird.ErrorInfo);
                ird.Permission = true;
                ird.Channel = 42;
                Assert.True(ird.WasSuccessful(), ird.ErrorInfo);
                Assert.Equal(42, ird.Channel);
            }
            finally
            {
                agent.Close();
            }
        }

        [Fact]
        public void FindsTheModelItIsTalkingTo()
        {
            SnmpAgent agent = new SnmpAgent(0, new[]
            {
                "1.3.6.1.4.1.1166.1.620.11.11.0, Integer32, 93",
                "1.3.6.1.4.1.1166.1.620.15.3.0, OctetString, IRD-4520",
            });
            try
            {
                IrdInterface ird = new IrdInterface("127.0.0.1:" + agent.Port);
                // An empty ErrorInfo shows that finding the model and reading from it raised no
                // error.
                Assert.Equal(new object[] { "IRD-4520", 93, "" }, new object[] { ird.ModelName, ird.EbNo, ird.ErrorInfo });
            }
            finally
            {
                agent.Close();
            }
        }

        [Fact]
        public void AReceiverNamedByItsModelIsReadWithThatModelsOids()
        {
            SnmpAgent agent = new SnmpAgent(0, dsr.Concat(new[] { "1.3.6.1.4.1.1166.1.621.19.3.0, OctetString, Nr\u00b01" }).ToArray());
            try
            {
                // Here the model is given to the constructor rather than found by the interface.
                IrdInterface ird = new IrdInterface("127.0.0.1:" + agent.Port, "DSR-4410");
                Assert.Equal("DSR-4410", ird.ModelName);
                // The octets of a value that is not plain text, in hex.
                Assert.Equal("4E 72 C2 B0 31", ird.GetHexStringOidValue("1.3.6.1.4.1.1166.1.621.19.3.0"));
            }
            finally
            {
                agent.Close();
            }
        }

        [Fact]
        public void SavedMibWalksToTheEndOfTheViewAndVerifies()
        {
            SnmpAgent agent = new SnmpAgent(0, dsr);
            string folder = Path.Combine(Path.GetTempPath(), "savemib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                IrdInterface ird = new IrdInterface("127.0.0.1:" + agent.Port);
                ird.SaveMib(folder);
                Assert.True(ird.WasSuccessful(), ird.ErrorInfo);
                string saved = Directory.GetFiles(folder).Single();
                Assert.StartsWith("DSR-4410-", Path.GetFileName(saved));
                string[] lines = File.ReadAllLines(saved);
                // The saved file has one line per served row, plus a final end-of-view line at the
                // last OID.
                Assert.Equal(dsr.Length + 1, lines.Length);
                // Rows are saved in walk order, not in the array's order, and the type is written
                // as IPAddress.
                Assert.Equal("1.3.6.1.4.1.1166.1.621.9.1.1.0, IPAddress, 10.0.0.7", lines[1]);
                Assert.Equal("1.3.6.1.4.1.1166.1.621.14.2.0, EndOfMibView, SNMP End-of-MIB-View", lines.Last());
                // Verification counts all seven saved lines.
                Assert.EndsWith("Total Verified: 7, Completed: 7, Errors: 0\r\n", ird.VerifyMib(saved));
            }
            finally
            {
                agent.Close();
                Directory.Delete(folder, true);
            }
        }
    }
}
