/*
 * Checks that MenuStripConfigSection reads the <add> entries of a MenuStrip64 section in the order
 * they are written. Open writes the menu XML into a temporary config file that declares that
 * section type, so GetSection returns a MenuStripConfigSection. The test then compares each
 * entry's category, text and attributes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using ShellDotNet;
using Xunit;

namespace SELREFEN.Tests.Tools
{
    public class ShellMenuConfigTests
    {
        /// <summary>
        /// Each call writes a new file with a GUID in its name, so tests never share a
        /// configuration file.
        /// </summary>
        private static Configuration Open(string menu)
        {
            string file = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(file,
                "<configuration><configSections>" +
                "<section name='MenuStrip64' type='ShellDotNet.MenuStripConfigSection, ShellDotNet' />" +
                "</configSections><MenuStrip64>" + menu + "</MenuStrip64></configuration>");
            // OpenMappedExeConfiguration reads that file in place of the application's own
            // configuration.
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void MenuSectionReadsEntriesOfEachCategory()
        {
            var section = (MenuStripConfigSection) Open(
                "<add Text='Clock' Category='Tools' Prog='xclock' Args='-digital' Icon='Clock.ico' />" +
                "<add Text='Reboot' Category='System' Confirm='true' />" +
                "<add Text='Clock' Category='System' Prog='xclock' />").GetSection("MenuStrip64");

            MenuItem[] items = section.MenuRootItems.Cast<MenuItem>().ToArray();
            // Both "Clock" entries are kept, because they sit in different categories; order
            // follows the XML.
            Assert.Equal(new[] { "Tools/Clock", "System/Reboot", "System/Clock" }, items.Select(i => i.Category + "/" + i.Text));
            Assert.Equal("xclock", items[0].Prog);
            Assert.Equal("-digital", items[0].Args);
            Assert.Equal("Clock.ico", items[0].Icon);
            // The first entry has no Confirm attribute, so Confirm reads as false; the Reboot
            // entry sets it to true.
            Assert.False(items[0].Confirm);
            Assert.True(items[1].Confirm);
        }
    }
}
