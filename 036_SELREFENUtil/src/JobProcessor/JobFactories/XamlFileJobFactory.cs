/*
 * Resolves a work request to a XAML file in a configured directory, reads its bytes through a
 * file-keyed cache and deserializes them into one job specification or a list of them. Make builds
 * the path, checks that the file exists and loads with up to four attempts on Win32Exception. It
 * returns null for a missing file or an unexpected object type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Windows.Markup;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.JobProcessor.JobFactories
{
    public sealed class XamlFileJobFactory : IJobFactory
    {
        public XamlFileJobFactory()
            : this(null)
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", Justification = "Fixed by directive")]
        public XamlFileJobFactory(string dir)
        {
            Directory = dir;

            // The cache loader reads the whole file at the given path, so the path built in Make
            // serves as the key.
            xamlCache = new FileObjectCache<byte[]>(
                key => File.ReadAllBytes(key));
        }

        public string Directory { get; set; }

        #region IJobFactory Members

        [SuppressMessage("Microsoft.Contracts", "Requires-9-3f2aadd63990850b0a4493146cd498b9_Literal")]
        public IEnumerable<JobSpecification> Make(string workRequest)
        {
            // A null Directory formats as an empty string, giving a path that starts with a
            // backslash.
            string xamlJobFile = string.Format(@"{0}\{1}.xaml", Directory, workRequest);

            if (!File.Exists(xamlJobFile))
            {
                return null;
            }

            object obj = XamlLoaderWithRetries(xamlCache.Get(xamlJobFile), 4);

            if (obj is JobSpecification)
            {
                var jobSpec = obj as JobSpecification;
                // A single specification is wrapped in a one-element array to fit the sequence
                // return type.
                return new[] { jobSpec };
            }

            if (obj is JobSpecificationList)
            {
                return obj as JobSpecificationList;
            }

            Log.Error("XamlFileJobFactory: invalid xaml job file; it specifies object of type {0}", obj.GetType());

            return null;
        }

        #endregion

        // Wrapper for XamlReader.Load() that retries on Win32Exception.
        private static object XamlLoaderWithRetries(byte[] bytes, int maxRetries)
        {
            int count = 0;
            var rnd = new Random();
            while (true)
            {
                try
                {
                    // A fresh stream is made for each attempt, so no attempt reads from a position
                    // left by the previous one.
                    var ms = new MemoryStream(bytes);
                    return System.Xaml.XamlServices.Load(ms);
                }

                catch (Win32Exception ex)
                {
                    count++;

                    Log.Error("Received Win32Exception with Error Code: {0} / {1} [{2}]."
                        + " Will retry {3} more times;",
                        ex.NativeErrorCode, ex.ErrorCode, ex.Message, maxRetries - count);
                    // The random 500-999 ms pause comes before the retry check, so maxRetries 4
                    // gives four attempts and four pauses; other exception types propagate
                    // immediately.
                    Thread.Sleep(rnd.Next(500, 1000));

                    // Throw after exhausting retries
                    if (count >= maxRetries)
                    {
                        throw new Exception(
                                string.Format("Failed to load object using XamlReader.Load(). {0} attempts made"
                                        , count), ex);
                    }
                }
            }
        }

        #region Fields (1)

        private readonly FileObjectCache<byte[]> xamlCache;

        #endregion Fields
    }
}
