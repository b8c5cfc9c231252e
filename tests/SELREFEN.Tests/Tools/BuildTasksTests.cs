/*
 * Tests two MSBuild tasks, Xslt and CopyDirectory, with the test class acting as their build
 * engine. Error events the tasks log go into a list, and all other events are ignored. xUnit
 * builds a new instance for each test, so every test gets its own empty temporary folder: the
 * constructor creates it and Dispose deletes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using SELREFEN.SE.Build;
using Xunit;

namespace SELREFEN.Tests.Tools
{
    public class BuildTasksTests : IBuildEngine, IDisposable
    {
        /// <summary>
        /// LogErrorEvent appends each logged error message here, so a test can count the errors a
        /// failed Execute reported.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) gives each instance a folder name that
        /// no other test run shares.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "buildtasks-" + Guid.NewGuid().ToString("N"));

        public BuildTasksTests()
        {
            Directory.CreateDirectory(dir);
        }

        [Fact]
        public void XsltPassesVariablesAsParameters()
        {
            File.WriteAllText(Path.Combine(dir, "in.xml"), "<v/>");
            File.WriteAllText(Path.Combine(dir, "t.xslt"),
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:param name='a'/><xsl:param name='b'/><xsl:template match='/'><r a='{$a}' b='{$b}'/></xsl:template></xsl:stylesheet>");
            // The variables are written like a query string: the two values of a come out joined
            // as "1,2", and %20 is decoded, so b becomes "x y".
            var task = new Xslt { BuildEngine = this, XsltFile = Path.Combine(dir, "t.xslt"), SourceXmlFile = Path.Combine(dir, "in.xml"),
                TargetXmlFile = Path.Combine(dir, "out.xml"), XsltVariables = "a=1&a=2&b=x%20y" };
            Assert.True(task.Execute());
            // The output must match exactly: one element, no XML declaration, attribute values as
            // the parameters gave them.
            Assert.Equal("<r a=\"1,2\" b=\"x y\" />", File.ReadAllText(Path.Combine(dir, "out.xml")));

            // The same task object is run again with a source that does not exist; Execute returns
            // false and logs exactly one error instead of throwing.
            task.SourceXmlFile = Path.Combine(dir, "missing.xml");
            Assert.False(task.Execute());
            Assert.Single(errors);
        }

        [Fact]
        public void CopyDirectorySkipsHiddenFilesAndFolders()
        {
            string source = Path.Combine(dir, "src"), target = Path.Combine(dir, "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(Path.Combine(source, ".git"));
            File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "new");
            // Names that start with a dot are skipped: the .hidden file here, and the .git folder
            // below together with the ordinary file inside it.
            File.WriteAllText(Path.Combine(source, ".hidden"), "h");
            File.WriteAllText(Path.Combine(source, ".git", "visible.txt"), "v");
            // A target file already holding "old" shows that existing files are overwritten, not
            // kept.
            Directory.CreateDirectory(Path.Combine(target, "sub"));
            File.WriteAllText(Path.Combine(target, "sub", "a.txt"), "old");

            Assert.True(new CopyDirectory { BuildEngine = this, SourceFolder = source, DestinationFolder = target }.Execute());
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, ".hidden")));
            Assert.False(Directory.Exists(Path.Combine(target, ".git")));
        }

        /// <summary>
        /// Deletes recursively, so everything a test wrote under the folder goes with it.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        void IBuildEngine.LogErrorEvent(BuildErrorEventArgs e) { errors.Add(e.Message); }
        void IBuildEngine.LogWarningEvent(BuildWarningEventArgs e) { }
        void IBuildEngine.LogMessageEvent(BuildMessageEventArgs e) { }
        void IBuildEngine.LogCustomEvent(CustomBuildEventArgs e) { }
        /// <summary>
        /// This engine cannot build other projects; any task that asks gets false.
        /// </summary>
        bool IBuildEngine.BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return false; }
        bool IBuildEngine.ContinueOnError { get { return false; } }
        int IBuildEngine.LineNumberOfTaskNode { get { return 0; } }
        int IBuildEngine.ColumnNumberOfTaskNode { get { return 0; } }
        string IBuildEngine.ProjectFileOfTaskNode { get { return "test"; } }
    }
}
