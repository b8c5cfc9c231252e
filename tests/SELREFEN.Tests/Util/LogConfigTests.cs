/*
 * Writes an XML log configuration into a fresh temporary directory, loads it, logs three messages,
 * and checks which messages reached each of the two log files. The test expects the plain file
 * handler to receive every message and the filtered handler to receive only the message that
 * passes both of its conditions.
 */
using System.IO;
using SELREFEN.Util.Configuration;
using SELREFEN.Util.Logging;
using Xunit;

namespace SELREFEN.Tests.Util
{
    public class LogConfigTests
    {
        [Fact]
        public void LogConfigurationMakesTheHandlersItNames()
        {
            // The random file name keeps separate runs from sharing a directory.
            string dir = Path.Combine(Path.GetTempPath(), "logcfg-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string all = Path.Combine(dir, "all"), errors = Path.Combine(dir, "errors");
            string cfg = Path.Combine(dir, "log.xml");
            // The second file handler is nested inside a filter with level Warning and a "disk"
            // Contains match.
            File.WriteAllText(cfg, $@"<Config>
  <LogLevel>Debug</LogLevel>
  <LogHandlers>
    <LogFileLogHandler><FileBaseName>{all}</FileBaseName><FileExtension>log</FileExtension></LogFileLogHandler>
    <FilteredLogHandler>
      <LogLevel>Warning</LogLevel>
      <StringMatchLogFilter Method=""Contains""><MatchString>disk</MatchString></StringMatchLogFilter>
      <LogFileLogHandler><FileBaseName>{errors}</FileBaseName><FileExtension>log</FileExtension></LogFileLogHandler>
    </FilteredLogHandler>
  </LogHandlers>
</Config>");
            try
            {
                Config.ProcessConfig(cfg, typeof(Config));
                Log.Info("disk is fine");
                Log.Error("disk is full");
                Log.Error("network is down");
                string allText = File.ReadAllText(all + ".log");
                Assert.Contains("disk is fine", allText);
                Assert.Contains("network is down", allText);
                string errorText = File.ReadAllText(errors + ".log");
                Assert.Contains("disk is full", errorText);
                Assert.DoesNotContain("disk is fine", errorText);
                Assert.DoesNotContain("network", errorText);
            }
            finally
            {
                // This sits in finally so the reset runs even when an assertion throws.
                Log.RestoreDefaults();
            }
        }
    }
}
