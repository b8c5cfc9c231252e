/*
 * Jobs that store data files, plus the generic helpers that run record processors over a document.
 * storeData and storePriorityData take the file from either of their parameters and differ only in
 * their queue, Data or Burst. storeFile loads the XML, logs and rethrows a load failure, then
 * times StoreData.processDocument through TimedProcessDocument and logs its phase times and the
 * total. procDocument applies each processor to each element under the root and flattens the
 * results into one list, going through procElements, procElement, ApplyProcessor and ConcatLists.
 * StoreDataInit holds the XSLT argument list shared by the style sheets and a per-file cache of
 * compiled transforms.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.FS.DataProcessors;
using SELREFEN.I2.JobFactory;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.I2.FS
{
    using Action = DataProcessor.Action;

    /// <summary>
    /// The argument list every data processor style sheet gets, and the compiled style sheets by
    /// file.
    /// </summary>
    internal static class StoreDataInit
    {
        /// <summary>
        /// One shared XsltArgumentList; anything added to it is seen by every transform that
        /// receives it.
        /// </summary>
        internal static readonly XsltArgumentList xslArgs = new XsltArgumentList();

        /// <summary>
        /// Compiled transforms are cached per style sheet file by FileObjectCache and loaded
        /// through XslTransformLoader.
        /// </summary>
        internal static readonly FileObjectCache<XslCompiledTransform> xslCache = new FileObjectCache<XslCompiledTransform>(new XslTransformLoader().Invoke);
    }

    public static partial class StoreData
    {
        /// <summary>
        /// storeData(File=x) as the provisioning client sends it, and storeData(filename=x,
        /// datatype=y) as the message processor forwards it: the records of the document decide
        /// how it is stored.
        /// </summary>
        [JobFactory("storeData", JobQueue.Data)]
        [JobFactorySummary("Store Data", "Stores the records of a data file in the data store.", JobCategory.Data)]
        public static void storeData(JobContext context,
            [JobFuncParameter("File. The data file to store.", "")] string file,
            [JobFuncParameter("File name. The data file to store (as the message processor names it).", "")] string fileName)
        {
            // The File parameter wins when both are given. When neither is given, storeFile gets
            // an empty or null name, so XmlDocument.Load throws; the error is logged and rethrown.
            storeFile(context, string.IsNullOrEmpty(file) ? fileName : file);
        }

        /// <summary>
        /// The same on a queue of its own, so that it does not wait behind the bulk of the data.
        /// </summary>
        [JobFactory("storePriorityData", JobQueue.Burst)]
        [JobFactorySummary("Store Priority Data", "Stores the records of a data file in the data store ahead of the other data.", JobCategory.Data)]
        public static void storePriorityData(JobContext context,
            [JobFuncParameter("File. The data file to store.", "")] string file,
            [JobFuncParameter("File name. The data file to store (as the message processor names it).", "")] string fileName)
        {
            storeFile(context, string.IsNullOrEmpty(file) ? fileName : file);
        }

        internal static void storeFile(JobContext context, string file)
        {
            XmlDocument doc = new XmlDocument();
            // Only the load is guarded here: a failure is logged with the file name and rethrown
            // so that the job itself fails.
            try
            {
                doc.Load(file);
            }
            catch (Exception ex)
            {
                FSharpFunc<string, Exception>.InvokeFast<Unit>(JobCommon.logError<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("data file %s rejected: %A")), file, ex);
                throw;
            }
            // result.Item1 is processDocument's own tuple: a label, then the actions, write and
            // delete times. result.Item2 is the total that JobCommon.time measured around the
            // whole call.
            Tuple<Tuple<string, TimeSpan, TimeSpan, TimeSpan>, TimeSpan> result = JobCommon.time(new TimedProcessDocument(context, doc));
            Tuple<string, TimeSpan, TimeSpan, TimeSpan> times = result.Item1;
            JobCommon.logInfo<FSharpFunc<string, FSharpFunc<string, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, Unit>>>>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, FSharpFunc<TimeSpan, Unit>>>>>>, Unit, string, Unit, Tuple<string, string, TimeSpan, TimeSpan, TimeSpan, TimeSpan>>("stored %s from %s: actions %A, write %A, delete %A, total %A")).Invoke(times.Item1).Invoke(file).Invoke(times.Item2).Invoke(times.Item3).Invoke(times.Item4).Invoke(result.Item2);
        }

        /// <summary>
        /// Runs each processor on one element through ApplyProcessor, which calls
        /// StoreData.processElement. The lists are joined in processor order, lazily, as one
        /// sequence.
        /// </summary>
        internal static IEnumerable<c> procElement<a, b, c>(a context, IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors, b origElement) where b : XmlNode
        {
            return new ConcatLists<c>().Invoke(SeqModule.Map(new ApplyProcessor<a, b, c>(context, origElement), processors));
        }

        /// <summary>
        /// Every processor on every record (each element under the root), in document order.
        /// </summary>
        internal static FSharpList<c> procDocument<a, b, c>(XmlDocument doc, IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors, a context) where b : XmlNode
        {
            // SelectNodes("*") gives only the root's direct element children. ToList forces the
            // lazy sequences, so every processor runs here, in document order.
            return SeqModule.ToList(procElements<a, b, c>(processors, context).Invoke(SeqModule.Cast<b>(doc.DocumentElement.SelectNodes("*"))));
        }

        /// <summary>
        /// Queues the follow-up jobs on the processor that runs this job; a failure is logged, the
        /// records stay stored.
        /// </summary>
        internal static void tryExecWorkRequests(JobContext jobCtx, IEnumerable<string> wrs)
        {
            try
            {
                // When jobCtx is null, null is passed, which F# reads as None, so no processor is
                // handed on.
                execWorkRequests(wrs, jobCtx == null ? null : JobCommon.toOption(jobCtx.Processor));
            }
            catch (Exception ex)
            {
                JobCommon.logError<FSharpFunc<Exception, Unit>>(new PrintfFormat<FSharpFunc<Exception, Unit>, Unit, string, Unit, Exception>("could not queue the follow-up jobs: %A")).Invoke(ex);
            }
        }

        /// <summary>
        /// Ignores the context and stores the whole record as one Add action named after the
        /// element. Example: an AdDecision element gives Add("AdDecision", record).
        /// </summary>
        internal static FSharpList<Action> processAdDecisionRecord<a>(a ctx, XmlElement record)
        {
            return FSharpList<Action>.Cons(Action.NewAdd(record.Name, record), FSharpList<Action>.Empty);
        }
    }

    internal partial class ApplyProcessor<a, b, c>
    {
        /// <summary>
        /// Calls processElement with the context and element that procElement captured, and the
        /// processor it is mapped over.
        /// </summary>
        public override FSharpList<c> Invoke(FSharpFunc<a, FSharpFunc<b, FSharpList<c>>> processor)
        {
            return StoreData.processElement(context, origElement, processor);
        }
    }

    internal partial class ConcatLists<c>
    {
        public override IEnumerable<c> Invoke(IEnumerable<FSharpList<c>> lists)
        {
            // Flattens the per-processor lists lazily, keeping their order.
            return SeqModule.Concat<FSharpList<c>, c>(lists);
        }
    }

    internal partial class ProcessElementCollector<b, c, a>
    {
        public override IEnumerable<c> Invoke(b origElement)
        {
            // Holds the processors and context once and is invoked for each element in turn.
            return StoreData.procElement<a, b, c>(context, processors, origElement);
        }
    }

    internal partial class TimedProcessDocument
    {
        /// <summary>
        /// Defers processDocument until JobCommon.time invokes it, so the measured time covers the
        /// whole call.
        /// </summary>
        public override Tuple<string, TimeSpan, TimeSpan, TimeSpan> Invoke(Unit _arg1)
        {
            return StoreData.processDocument(doc, context);
        }
    }
}
