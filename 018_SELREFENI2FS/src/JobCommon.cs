namespace SELREFEN.I2.FS
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Xml;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using SELREFEN.I2.Util;
    using SELREFEN.I2.WCF;
    using SELREFEN.Util.Logging;

    /// <summary>
    /// Helpers shared by the jobs: printf-style logging, timing, small collection and file
    /// functions, and the command replies to the provisioning system.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class JobCommon
    {
        private static T logAt<T>(Log.EntryType type, PrintfFormat<T, Unit, string, Unit> format)
        {
            return PrintfModule.PrintFormatToStringThen(FSharpFunc<string, Unit>.FromConverter(text =>
            {
                Log.Write(type, "{0}", text);
                return null;
            }), format);
        }

        /// <summary>
        /// logDebug("copied %s")(file) logs "copied x" at the Debug level; the others likewise.
        /// </summary>
        public static T logDebug<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Debug, format); }

        public static T logDebugFormat<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Debug, format); }

        public static T logInfo<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Info, format); }

        public static T logf<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Info, format); }

        public static T logWarning<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Warning, format); }

        public static T logError<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Error, format); }

        public static T logErrorf<T>(PrintfFormat<T, Unit, string, Unit> format) { return logAt(Log.EntryType.Error, format); }

        /// <summary>
        /// Runs f and returns its result with the time it took.
        /// </summary>
        public static Tuple<T, TimeSpan> time<T>(FSharpFunc<Unit, T> f)
        {
            Stopwatch watch = Stopwatch.StartNew();
            T result = f.Invoke(null);
            return new Tuple<T, TimeSpan>(result, watch.Elapsed);
        }

        public static FSharpOption<T> toOption<T>(T value) where T : class
        {
            return value == null ? null : FSharpOption<T>.Some(value);
        }

        public static FSharpOption<T> tryFindMin<T>(IEnumerable<T> values)
        {
            var list = values.ToList();
            return list.Count == 0 ? null : FSharpOption<T>.Some(list.Min());
        }

        /// <summary>
        /// Groups (key, value) pairs by key, keys in the order they first appear.
        /// </summary>
        public static IEnumerable<Tuple<a, IEnumerable<b>>> groupTuplesByKey<a, b>(IEnumerable<Tuple<a, b>> pairs)
        {
            return pairs.GroupBy(p => p.Item1, p => p.Item2).Select(g => new Tuple<a, IEnumerable<b>>(g.Key, g.ToList())).ToList();
        }

        public static IEnumerable<string> filterNullAndEmpty(IEnumerable<string> values)
        {
            return values.Where(v => !string.IsNullOrEmpty(v)).ToList();
        }

        /// <summary>
        /// The "value" attribute of a node, or null when there is no node.
        /// </summary>
        public static string getNodeArrtibuteValue(XmlNode node)
        {
            if (node == null || node.Attributes == null || node.Attributes["value"] == null) return null;
            return node.Attributes["value"].Value;
        }

        public static IEnumerable<c> collecti<a, b, c>(FSharpFunc<int, FSharpFunc<a, b>> f, IEnumerable<a> source) where b : IEnumerable<c>
        {
            return source.SelectMany((x, i) => (IEnumerable<c>)f.Invoke(i).Invoke(x)).ToList();
        }

        public static readonly FSharpFunc<string, Unit> createDir = FSharpFunc<string, Unit>.FromConverter(dir =>
        {
            Directory.CreateDirectory(dir);
            return null;
        });

        public static void deleteFile(string file)
        {
            if (File.Exists(file)) File.Delete(file);
        }

        public static void doFileCopy(string from, string to)
        {
            if (File.Exists(from)) File.Copy(from, to, true);
        }

        /// <summary>
        /// Hands a work request to the Executioner to run later.
        /// </summary>
        public static void enqueJob(string workRequest)
        {
            var factory = new ChannelFactory<IExecutioner>(new NetTcpBinding(), new EndpointAddress(Config.Executioner.RemotingUri));
            try
            {
                factory.CreateChannel().ExecuteAsync(workRequest);
            }
            finally
            {
                factory.Close();
            }
        }

        /// <summary>
        /// Adds an Error element for each message to the document and reports failure with it.
        /// </summary>
        public static Tuple<bool, XmlDocument> appendErrorNodes(XmlElement root, FSharpList<string> errors)
        {
            foreach (string error in errors)
            {
                XmlProcessor.appendTextElement(root, "Error", error);
            }
            return new Tuple<bool, XmlDocument>(false, root.OwnerDocument);
        }

        /// <summary>
        /// The reply to a provisioning command: the response document inside a CommandReply
        /// element, written to the back channel (BackChannelRoot/&lt;commandId&gt;.xml) that carries
        /// replies home, and returned.
        /// </summary>
        public static XmlDocument completeCommand(string commandId, bool success, XmlDocument response)
        {
            var tuple = XmlProcessor.createDocument("CommandReply");
            XmlProcessor.appendAttribute(tuple.Item2, "commandId", commandId);
            XmlProcessor.appendAttribute(tuple.Item2, "success", success.ToString());
            if (response != null && response.DocumentElement != null)
            {
                tuple.Item2.AppendChild(tuple.Item1.ImportNode(response.DocumentElement, true));
            }
            Directory.CreateDirectory(Config.BackChannelRoot);
            string name = string.IsNullOrEmpty(commandId) ? Guid.NewGuid().ToString("N") : commandId;
            tuple.Item1.Save(Path.Combine(Config.BackChannelRoot, name + ".xml"));
            return tuple.Item1;
        }
    }

    /// <summary>
    /// Small XML building helpers used by the jobs and data processors.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class XmlProcessor
    {
        /// <summary>
        /// A new document with a root element of that name, and the root.
        /// </summary>
        public static Tuple<XmlDocument, XmlNode> createDocument(string rootName)
        {
            var doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement(rootName));
            return new Tuple<XmlDocument, XmlNode>(doc, root);
        }

        private static XmlDocument documentOf(XmlNode node)
        {
            return node as XmlDocument ?? node.OwnerDocument;
        }

        public static XmlNode appendElement(XmlNode parent, string name)
        {
            return parent.AppendChild(documentOf(parent).CreateElement(name));
        }

        public static XmlNode appendTextElement(XmlNode parent, string name, string text)
        {
            XmlNode element = appendElement(parent, name);
            element.InnerText = text ?? string.Empty;
            return element;
        }

        public static void appendAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attribute = documentOf(node).CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }

        /// <summary>
        /// Copies the child sourceName of source under target as targetName (its content and
        /// attributes); nothing when source has no such child.
        /// </summary>
        public static FSharpOption<XmlNode> copyNode(XmlNode target, string targetName, XmlNode source, string sourceName)
        {
            XmlNode from = source.SelectSingleNode(sourceName);
            if (from == null) return null;
            XmlNode copy = appendElement(target, targetName);
            copy.InnerXml = from.InnerXml;
            foreach (XmlAttribute a in from.Attributes)
            {
                appendAttribute(copy, a.Name, a.Value);
            }
            return FSharpOption<XmlNode>.Some(copy);
        }

        /// <summary>
        /// Imports node (deep) under parent; a null node is ignored.
        /// </summary>
        public static void importNodeDeepIgnore(XmlNode parent, XmlNode node)
        {
            if (node == null) return;
            parent.AppendChild(documentOf(parent).ImportNode(node, true));
        }
    }
}
