/*
 * Routes one incoming XML document to the processors registered for its record type, runs them to
 * get add, delete and work-request actions, and applies those actions. processDocument reads the
 * record type from the first child of the root element and gets the processor list from
 * getProcessors. It runs the processors inside a timed ProcessDocumentStep and splits the
 * resulting actions with splitActions. Deletes run before adds, each grouped by key and sent to
 * one DataAccessLayer that lives in the shared ProcessingContext, and only then are work requests
 * handed on. The processor closures read their XSL transforms and argument list from state held by
 * StoreDataInit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using SELREFEN.I2.AirportDelay;
using SELREFEN.I2.FS.DataProcessors;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.I2.Util;

namespace  SELREFEN.I2.FS
{
    using Action = DataProcessor.Action;
    using ProcessingContext = DataProcessor.ProcessingContext;

    public static partial class StoreData
    {
        /// <summary>
        /// Shared XSLT argument list owned by StoreDataInit; the XSL-based processors in this file
        /// all pass this same instance, so any parameter or extension object added to it is seen by
        /// every one of their transforms.
        /// </summary>
        public static  XsltArgumentList xslArgs
        {
            get
            {
              return StoreDataInit.xslArgs;
            }
        }

        /// <summary>
        /// Path-keyed cache of compiled transforms from StoreDataInit. getProcessors loads the
        /// BEHeadline, BECrawl, DerivedTNRecord and DerivedHTRecord transforms through it, while
        /// several processor classes call Xsl.getTransform directly inside Invoke instead, once per
        /// record.
        /// </summary>
        internal static FileObjectCache<XslCompiledTransform> xslCache
        {
            get
            {
              return StoreDataInit.xslCache;
            }
        }
        
        /// <summary>
        /// Chooses the ordered processor list for a record type by exact, case-sensitive string
        /// comparison; the first matching branch wins, and a null or unknown name falls through to
        /// a single DefaultAddProcessor. Configuration documents, intro nodes and transforms are
        /// looked up here, once per call, and captured in the processor instances, so a caller that
        /// keeps the returned list keeps those values too.
        /// </summary>
        internal static  FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>> getProcessors<a>(string _arg2) where a : XmlElement
        {
            if (string.Equals(_arg2, "ACRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new ActualsProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "BERecord"))
            {
                // BERecord gets four processors in the order Derived, Headline, Crawl, Marine; the
                // headline and crawl processors share this one machine product config document,
                // and their transforms come from Config.XslRoot rather than XslDataProcessorsRoot.
                XmlDocument mpc = DataProcessor.getMachineProductCfg();
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DerivedBEProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new BEHeadlineProcessor<a>(mpc, xslCache.Get(System.IO.Path.Combine(Config.XslRoot, "BEHeadline.xsl"))), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new BECrawlProcessor<a>(mpc, xslCache.Get(System.IO.Path.Combine(Config.XslRoot, "BECrawl.xsl"))), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new BEMarineProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty))));
            }
            if (string.Equals(_arg2, "DDRecord"))
            {
                // The intro nodes are selected from the cached audio intro config document with an
                // absolute path; if nothing matches, SelectNodes yields an empty node list rather
                // than null, and DDProcessor still runs.
                XmlNodeList aicNodes = DataProcessor.aicCache.Get(DataProcessor.audioIntroConfig).SelectNodes("AudioIntroConfig/DDRecord/intro");
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DDProcessor<a>(aicNodes), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "DFRecord"))
            {
              // DFRecord is the only type besides BERecord and DailyForecast to get more than one
              // processor: the almanac processor is listed first, then the DerivedDFRecord
              // transform.
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new AlmanacProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DerivedDFProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty));
            }
            if (string.Equals(_arg2, "ESRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new ESProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "IDRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new IndexesProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "MORecord"))
            {
                // Same lookup as the DDRecord branch, but under the MORecord element of the audio
                // intro config.
                XmlNodeList aicNodes = DataProcessor.aicCache.Get(DataProcessor.audioIntroConfig).SelectNodes("AudioIntroConfig/MORecord/intro");
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new MOProcessor<a>(aicNodes), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "WMRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new WMProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "TFRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DerivedTFProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "TNRecord"))
            {
                // The transform is taken from xslCache when the list is built and then reused for
                // every TN record the TNProcessor is given.
                XslCompiledTransform trafficIncidentsXsl = xslCache.Get(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "DerivedTNRecord.xsl"));
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new TNProcessor<a>(trafficIncidentsXsl), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "HTRecord"))
            {
                XslCompiledTransform htRecordXsl = xslCache.Get(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "DerivedHTRecord.xsl"));
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new HTProcessor<a>(htRecordXsl), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "AdDecisionRecord"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new AdDecisionProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "AirportDelays"))
            {
                // Unlike the TN and HT branches, this transform is loaded with Xsl.getTransform
                // and not through xslCache.
                XslCompiledTransform airportDelaysXsl = Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "AirportDelays.xsl"));
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new AirportDelaysProcessor<a>(airportDelaysXsl), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "CurrentObservations"))
            {
                // CurrentObservations supplies its own intro nodes instead of using the aicCache
                // path pattern of the other branches.
                XmlNodeList aicNodes = DataProcessors.CurrentObservations.getAicNodes();
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new CurrentObservationsProcessor<a>(aicNodes), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "DailyForecast"))
            {
                // DailyForecast reads intros from the DaypartForecast element, not from an element
                // named after the record type, and pairs the forecast processor with
                // SunAlmanacProcessor.
                XmlNodeList aicNodes = DataProcessor.aicCache.Get(DataProcessor.audioIntroConfig).SelectNodes("AudioIntroConfig/DaypartForecast/intro");
                return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DailyForecastProcessor<a>(aicNodes), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new SunAlmanacProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty));
            }
            if (string.Equals(_arg2, "HourlyForecast"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new HourlyForecastProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            if (string.Equals(_arg2, "AirQuality"))
            {
              return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new AirQualityProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
            }
            // Fallback for any other name: the record element is stored unchanged under its own
            // tag.
            return FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Cons(new DefaultAddProcessor<a>(), FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<a, FSharpList<Action>>>>.Empty);
        }

        /// <summary>
        /// Returns the name of the first child of the root element; for a root holding a BERecord
        /// element first, the result is "BERecord". If that first child is a comment or text node,
        /// its name is "#comment" or "#text", which matches no branch of getProcessors and routes
        /// the document to the default processor.
        /// </summary>
        internal static string getRecType(XmlDocument doc)
        {
            try
            {

              // A null document, a missing root or a root with no children makes this line throw,
              // and the catch below turns that into the error reported to the caller.
              return doc.DocumentElement.ChildNodes[0].Name;
            }
            catch (Exception rawEx)
            {
                Exception exception = (Exception)((rawEx) is RuntimeWrappedException ? (((RuntimeWrappedException)(rawEx)).WrappedException) : (rawEx));
                Exception ex = exception;

              // The message embeds the full ToString of the cause, stack trace included, and the
              // cause is kept as the inner exception.
              throw new Exception(string.Format("Exception getting record type: {0}", ex), ex);
            }
        }

        /// <summary>
        /// Splits one action sequence into three lazy views: adds as (tag, element), deletes as
        /// (name, key), and work requests as plain strings. Each action lands in at most one view,
        /// and an action of any other kind appears in none. The views are not materialized, so
        /// every enumeration walks the input again.
        /// </summary>
        public static  Tuple<IEnumerable<Tuple<string, XmlElement>>, IEnumerable<Tuple<string, string>>, IEnumerable<string>> splitActions(IEnumerable<Action> actions)
        {
          return new Tuple<IEnumerable<Tuple<string, XmlElement>>, IEnumerable<Tuple<string, string>>, IEnumerable<string>>(SeqModule.Choose<Action, Tuple<string, XmlElement>>(new ChooseAdd(), actions), SeqModule.Choose<Action, Tuple<string, string>>(new ChooseDelete(), actions), SeqModule.Choose<Action, string>(new ChooseWorkRequest(), actions));
        }

        /// <summary>
        /// Turns a function that handles one key with all its values into a function over flat
        /// key/value pairs, grouping the pairs with JobCommon.groupTuplesByKey before calling f
        /// once per group.
        /// </summary>
        internal static  FSharpFunc<IEnumerable<Tuple<a, b>>, Unit> exec<a, b>(FSharpFunc<Tuple<a, IEnumerable<b>>, Unit> f)
        {
          return new ExecGrouped<a, b>(f);
        }

        /// <summary>
        /// The F# option arrives as null for None, in which case nothing is queued. Otherwise each
        /// distinct request string is enqueued once: for ["a", "b", "a"], Seq.distinct keeps first
        /// occurrences, so "a" is queued, then "b".
        /// </summary>
        internal static  void execWorkRequests(IEnumerable<string> wrs, FSharpOption<JobProcessor> _arg1)
        {
            if (_arg1 == null)
              return;
          
            FSharpOption<JobProcessor> procOption = _arg1;
            // Value is safe to read here only because the null check above has already returned
            // for None.
            JobProcessor proc = (JobProcessor)procOption.Value;

          SeqModule.Iterate<string>(new EnqueueWorkRequest(proc), SeqModule.Distinct<string>(wrs));
        }

        /// <summary>
        /// Applies one curried processor to the context and element. InvokeFast calls the
        /// two-argument Invoke directly when the processor derives from
        /// OptimizedClosures.FSharpFunc, as all processors in this file do. Any exception is logged
        /// with the element's name and swallowed, and the processor then contributes an empty list
        /// instead of failing the caller.
        /// </summary>
        internal static  FSharpList<c> processElement<a, b, c>(a context, b origElement, FSharpFunc<a, FSharpFunc<b, FSharpList<c>>> processor) where b : XmlNode
        {
            try
            {
              return FSharpFunc<a, b>.InvokeFast<FSharpList<c>>(processor, context, origElement);
            }
            catch (Exception rawEx)
            {
                Exception exception = (Exception)((rawEx) is RuntimeWrappedException ? (((RuntimeWrappedException)(rawEx)).WrappedException) : (rawEx));
                Exception ex = exception;

              // The format takes the element name for %s and prints the exception with F#
              // structured formatting via %A.
              FSharpFunc<string, Exception>.InvokeFast<Unit>(JobCommon.logErrorf<FSharpFunc<string, FSharpFunc<Exception, Unit>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<Exception, Unit>>, Unit, string, Unit, Tuple<string, Exception>>("exception during processing of record %s: %A")), origElement.Name, ex);

              return FSharpList<c>.Empty;
            }
        }

        /// <summary>
        /// Builds a lazy function from a sequence of nodes to one flat sequence of results: each
        /// node goes through a ProcessElementMapper that holds every processor and the shared
        /// context, and the per-node sequences are concatenated by CollectElements.
        /// </summary>
        internal static  FSharpFunc<IEnumerable<b>, IEnumerable<c>> procElements<a, b, c>(IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors, a context) where b : XmlNode
        {
            FSharpFunc<b, IEnumerable<c>> mapping = new ProcessElementMapper<b, c, a>(processors, context);
          return new CollectElements<b, c>(mapping);
        }

        /// <summary>
        /// Runs the whole pipeline for one document and returns the record type with three timings.
        /// The tuple order is type, action time, write time, delete time, although deletes execute
        /// before writes. If a delete or store call throws, the exception propagates and the
        /// work-request step is never reached.
        /// </summary>
        public static  Tuple<string, TimeSpan, TimeSpan, TimeSpan> processDocument(XmlDocument doc, JobContext jobCtx)
        {
            string recType = getRecType(doc);
            FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<XmlElement, FSharpList<Action>>>> processors = getProcessors<XmlElement>(recType);
            // A fresh DataAccessLayer is created per document; the processors see it through
            // procCtx, and RunDeletes and RunAdds read it from the same context afterwards.
            ProcessingContext procCtx = new ProcessingContext(new DataAccessLayer(), recType);
            // JobCommon.time invokes the step with unit and pairs its result with the elapsed
            // time; Item1 is the action list and Item2 the duration.
            Tuple<FSharpList<Action>, TimeSpan> tchainedM = JobCommon.time<FSharpList<Action>>(new ProcessDocumentStep(doc, processors, procCtx));
            TimeSpan actionTimeS = tchainedM.Item2;
            FSharpList<Action> actions = tchainedM.Item1;
            // actions is an already built F# list, so the three lazy views re-walk that list when
            // enumerated and do not rerun the processors.
            Tuple<IEnumerable<Tuple<string, XmlElement>>, IEnumerable<Tuple<string, string>>, IEnumerable<string>> tchainedM2 = splitActions(actions);
            IEnumerable<string> wrs = tchainedM2.Item3;
            IEnumerable<Tuple<string, string>> deletes = tchainedM2.Item2;
            IEnumerable<Tuple<string, XmlElement>> adds = tchainedM2.Item1;
            // Deletes are grouped by name and executed first, so the deletes and adds produced by
            // one document reach the data layer in that order.
            Tuple<Unit, TimeSpan> tchainedM3 = JobCommon.time<Unit>(new RunDeletes(procCtx, deletes));
            TimeSpan deleteTimeS = tchainedM3.Item2;
            Tuple<Unit, TimeSpan> tchainedM4 = JobCommon.time<Unit>(new RunAdds(procCtx, adds));
            TimeSpan writeTimeS = tchainedM4.Item2;
            // Work requests are handed on only after both storage steps have returned.
            tryExecWorkRequests(jobCtx, wrs);
            return new Tuple<string, TimeSpan, TimeSpan, TimeSpan>(recType, actionTimeS, writeTimeS, deleteTimeS);
          
        }
    }
    
    [Serializable]
    internal sealed class XslTransformLoader
    {
        /// <summary>
        /// Loads a compiled transform by passing the key, a file path, straight to
        /// Xsl.getTransform.
        /// </summary>
        internal  XslCompiledTransform Invoke(string key)
        {
          return Xsl.getTransform(key);
        }
    }

    /// <summary>
    /// Each processor class below derives from the two-argument optimized closure, so InvokeFast in
    /// processElement calls Invoke with context and record together. This one applies
    /// DerivedActuals.xsl to the record with the shared argument list.
    /// </summary>
    [Serializable]
    internal class ActualsProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal ActualsProcessor()
        {
        }

        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
            IXPathNavigable input = x;
            
            // The path is combined and the transform is fetched on every call rather than captured
            // when the processor is built.
            return Xsl.processRecord<ProcessingContext>(Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "DerivedActuals.xsl")), StoreData.xslArgs, p, input);
        }
    }

    [Serializable]
    internal class DerivedBEProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal DerivedBEProcessor()
        {
        }

        /// <summary>
        /// Hands the context and record unchanged to BE.processDerivedBERecord and returns its
        /// actions.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return BE.processDerivedBERecord<ProcessingContext>(ctx, record);
        }
    }

    internal class BEHeadlineProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        /// <summary>
        /// Machine product config document shared with BECrawlProcessor, set once by getProcessors
        /// when the BERecord list is built.
        /// </summary>
        public XmlDocument mpc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XslCompiledTransform headlineXsl;
        internal BEHeadlineProcessor(XmlDocument mpc, XslCompiledTransform headlineXsl)
        {
            this.mpc = mpc;
            this.headlineXsl = headlineXsl;
        }

        /// <summary>
        /// Passes the config, the captured headline transform, the context and the record to
        /// BEHeadline.processHeadline and returns its actions.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return BEHeadline.processHeadline(mpc, headlineXsl, ctx, record);
        }
    }

    internal class BECrawlProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        public XmlDocument mpc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XslCompiledTransform crawlXsl;
        internal BECrawlProcessor(XmlDocument mpc, XslCompiledTransform crawlXsl)
        {
            this.mpc = mpc;
            this.crawlXsl = crawlXsl;
        }

        /// <summary>
        /// Same shape as BEHeadlineProcessor, but with the crawl transform and
        /// BECrawl.processCrawl.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return BECrawl.processCrawl(mpc, crawlXsl, ctx, record);
        }
    }

    [Serializable]
    internal class BEMarineProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal BEMarineProcessor()
        {
        }

        /// <summary>
        /// Hands the context and record unchanged to BEMarine.processBEMarine and returns its
        /// actions.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return BEMarine.processBEMarine<ProcessingContext>(ctx, record);
        }
    }

    internal class DDProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Intro nodes selected when the processor list was built; they are reused for every record
      /// this instance handles.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlNodeList aicNodes;
        internal DDProcessor(XmlNodeList aicNodes)
        {
            this.aicNodes = aicNodes;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return DD.processRecord<ProcessingContext>(aicNodes, ctx, record);
        }
    }

    [Serializable]
    internal class AlmanacProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal AlmanacProcessor()
        {
        }

        /// <summary>
        /// Hands the context and record unchanged to Almanac.processRecord and returns its actions.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return Almanac.processRecord<ProcessingContext>(ctx, record);
        }
    }

    [Serializable]
    internal class DerivedDFProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal DerivedDFProcessor()
        {
        }

        /// <summary>
        /// Applies DerivedDFRecord.xsl from the data-processor XSL root, loading the transform
        /// again on each call.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
            IXPathNavigable input = x;
            
            return Xsl.processRecord<ProcessingContext>(Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "DerivedDFRecord.xsl")), StoreData.xslArgs, p, input);
        }
    }

    [Serializable]
    internal class ESProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal ESProcessor()
        {
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return ES.processRecord<ProcessingContext>(ctx, record);
        }
    }

    [Serializable]
    internal class IndexesProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal IndexesProcessor()
        {
        }

        /// <summary>
        /// Applies Indexes.xsl to the record; the record element is passed as an IXPathNavigable
        /// input.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
            IXPathNavigable input = x;
            
            return Xsl.processRecord<ProcessingContext>(Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "Indexes.xsl")), StoreData.xslArgs, p, input);
        }
    }

    internal class MOProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Intros from the MORecord element of the audio intro config, captured once per processor
      /// list.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlNodeList aicNodes;
        internal MOProcessor(XmlNodeList aicNodes)
        {
            this.aicNodes = aicNodes;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return MO.processRecord(aicNodes, ctx, record);
        }
    }

    [Serializable]
    internal class WMProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal WMProcessor()
        {
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return WM.processRecord<ProcessingContext>(ctx, record);
        }
    }

    [Serializable]
    internal class DerivedTFProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal DerivedTFProcessor()
        {
        }

        /// <summary>
        /// Applies DerivedTFRecord.xsl, loaded on each call.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
            IXPathNavigable input = x;
            
            return Xsl.processRecord<ProcessingContext>(Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "DerivedTFRecord.xsl")), StoreData.xslArgs, p, input);
        }
    }

    internal class TNProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Transform taken from xslCache when the list was built; it is passed together with the
      /// shared xslArgs on each Invoke.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XslCompiledTransform trafficIncidentsXsl;
        internal TNProcessor(XslCompiledTransform trafficIncidentsXsl)
        {
            this.trafficIncidentsXsl = trafficIncidentsXsl;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return TN.processRecord<ProcessingContext>(trafficIncidentsXsl, StoreData.xslArgs, ctx, record);
        }
    }

    internal class HTProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Transform captured from xslCache once; Invoke passes it together with xslArgs.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XslCompiledTransform htRecordXsl;
        internal HTProcessor(XslCompiledTransform htRecordXsl)
        {
            this.htRecordXsl = htRecordXsl;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return HT.processRecord<ProcessingContext, Action>(htRecordXsl, StoreData.xslArgs, ctx, record);
        }
    }

    [Serializable]
    internal class AdDecisionProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal AdDecisionProcessor()
        {
        }

        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
          // Delegates to StoreData.processAdDecisionRecord with the context and record.
          return StoreData.processAdDecisionRecord<ProcessingContext>(p, x);
        }
    }

    internal class AirportDelaysProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XslCompiledTransform airportDelaysXsl;
        internal AirportDelaysProcessor(XslCompiledTransform airportDelaysXsl)
        {
            this.airportDelaysXsl = airportDelaysXsl;
        }

        /// <summary>
        /// Transforms the record into a new XmlDocument and gives it to AirportDelayProcessor,
        /// which handles it outside the action pipeline. The processor returns an empty list, so it
        /// produces no adds, deletes or work requests for the store step.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
            IXPathNavigable input = record;
          XmlDocument airportDelayXml = SETools.TranslateXmlDocument(input, airportDelaysXsl, StoreData.xslArgs);

          AirportDelayProcessor.ProcessAirportDelayRecord(airportDelayXml);
            return FSharpList<Action>.Empty;
        }
    }

    internal class CurrentObservationsProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Nodes returned by CurrentObservations.getAicNodes when the list was built.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlNodeList aicNodes;
        internal CurrentObservationsProcessor(XmlNodeList aicNodes)
        {
            this.aicNodes = aicNodes;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return DataProcessors.CurrentObservations.processRecord(aicNodes, ctx, record);
        }
    }

    internal class DailyForecastProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
      /// <summary>
      /// Intro nodes from the DaypartForecast element, captured once per processor list.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public XmlNodeList aicNodes;
        internal DailyForecastProcessor(XmlNodeList aicNodes)
        {
            this.aicNodes = aicNodes;
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return DataProcessors.DailyForecast.processRecord<ProcessingContext>(aicNodes, ctx, record);
        }
    }

    [Serializable]
    internal class SunAlmanacProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal SunAlmanacProcessor()
        {
        }

        /// <summary>
        /// Second processor in the DailyForecast list; it hands the context and record unchanged to
        /// SunAlmanac.processRecord.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          return SunAlmanac.processRecord<ProcessingContext>(ctx, record);
        }
    }

    [Serializable]
    internal class HourlyForecastProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal HourlyForecastProcessor()
        {
        }

        /// <summary>
        /// Applies HourlyForecast.xsl, loaded on each call.
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext p, a x)
        {
            IXPathNavigable input = x;
            
            return Xsl.processRecord<ProcessingContext>(Xsl.getTransform(System.IO.Path.Combine(Config.XslDataProcessorsRoot, "HourlyForecast.xsl")), StoreData.xslArgs, p, input);
        }
    }

    [Serializable]
    internal class AirQualityProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal AirQualityProcessor()
        {
        }

        public override  FSharpList<Action> Invoke(ProcessingContext ctx, a record)
        {
          // Hands the context and record unchanged to AirQuality.processRecord and returns its
          // actions.
          return AirQuality.processRecord<ProcessingContext>(ctx, record);
        }
    }

    [Serializable]
    internal class DefaultAddProcessor<a> : OptimizedClosures.FSharpFunc<ProcessingContext, a, FSharpList<Action>>
      where a : XmlElement
    {
        internal DefaultAddProcessor()
        {
        }

        /// <summary>
        /// The context is ignored. The result is one Add action keyed by the element's own name,
        /// holding the element reference itself: an element named Foo yields Add("Foo", element).
        /// </summary>
        public override  FSharpList<Action> Invoke(ProcessingContext _arg1, a x)
        {
            string tag = x.Name;
            
            XmlElement item = x;

          return FSharpList<Action>.Cons(Action.NewAdd(tag, item), FSharpList<Action>.Empty);
        }
    }

    [Serializable]
    internal class ChooseAdd : FSharpFunc<Action, FSharpOption<Tuple<string, XmlElement>>>
    {
        internal ChooseAdd()
        {
        }

        /// <summary>
        /// Chooser for Seq.choose: null stands for None, so every non-Add action is dropped from
        /// the adds view.
        /// </summary>
        public override  FSharpOption<Tuple<string, XmlElement>> Invoke(Action _arg1)
        {
            if (_arg1 is Action.Add)
            {
                Action.Add add = (Action.Add)_arg1;
                XmlElement newvalue = add.item2;
                string newname = add.item1;

                // The Add case holds the tag in item1 and the element in item2, and the tuple
                // keeps that order.
                return FSharpOption<Tuple<string, XmlElement>>.Some(new Tuple<string, XmlElement>(newname, newvalue));
            }

            return null;
        }
    }

    [Serializable]
    internal class ChooseDelete : FSharpFunc<Action, FSharpOption<Tuple<string, string>>>
    {
        internal ChooseDelete()
        {
        }

        /// <summary>
        /// Picks out Delete actions; the tuple is (item1, item2), the name first and the key
        /// second, which is the grouping order RunDeletes relies on.
        /// </summary>
        public override  FSharpOption<Tuple<string, string>> Invoke(Action _arg2)
        {
            if (_arg2 is Action.Delete)
            {
                Action.Delete del = (Action.Delete)_arg2;
                string key = del.item2;
                string newname = del.item1;

                return FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>(newname, key));
            }

            return null;
        }
    }

    [Serializable]
    internal class ChooseWorkRequest : FSharpFunc<Action, FSharpOption<string>>
    {
        internal ChooseWorkRequest()
        {
        }

        /// <summary>
        /// Picks out WorkRequest actions as their bare request strings; everything else maps to
        /// null, that is None.
        /// </summary>
        public override  FSharpOption<string> Invoke(Action _arg3)
        {
            if (_arg3 is Action.WorkRequest)
            {
                Action.WorkRequest wreq = (Action.WorkRequest)_arg3;
                return FSharpOption<string>.Some(wreq.item);
            }

            return null;
        }
    }

    [Serializable]
    internal class ExecGrouped<a, b> : FSharpFunc<IEnumerable<Tuple<a, b>>, Unit>
    {
        public FSharpFunc<Tuple<a, IEnumerable<b>>, Unit> f;
        internal ExecGrouped(FSharpFunc<Tuple<a, IEnumerable<b>>, Unit> f)
        {
            this.f = f;
        }

        /// <summary>
        /// Groups the flat pairs by key and calls f once per key with that key's values; null is
        /// returned as the F# unit value.
        /// </summary>
        public override  Unit Invoke(IEnumerable<Tuple<a, b>> x)
        {
          SeqModule.Iterate<Tuple<a, IEnumerable<b>>>(f, JobCommon.groupTuplesByKey<a, b>(x));
          return null;
        }
    }

    internal class EnqueueWorkRequest : FSharpFunc<string, Unit>
    {
        public JobProcessor proc;
        internal EnqueueWorkRequest(JobProcessor proc)
        {
            this.proc = proc;
        }

        /// <summary>
        /// Queues one request on the job processor, passing false and null for the two remaining
        /// arguments.
        /// </summary>
        public override  Unit Invoke(string arg00)
        {
          proc.EnqueueJob(arg00, false, null);
          return null;
        }
    }

    [Serializable]
    internal partial class ApplyProcessor<a, b, c> : FSharpFunc<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>, FSharpList<c>>
      where b : XmlNode
    {
        /// <summary>
        /// The function type takes a processor and yields a list; context and origElement are the
        /// pair of values it carries for that.
        /// </summary>
        public a context;
        public b origElement;
        internal ApplyProcessor(a context, b origElement)
        {
            this.context = context;
            this.origElement = origElement;
        }
    }

    [Serializable]
    internal partial class ConcatLists<c> : FSharpFunc<IEnumerable<FSharpList<c>>, IEnumerable<c>>
    {
        internal ConcatLists()
        {
        }
    }

    /// <summary>
    /// Per-node mapper used by procElements: it forwards the captured context and full processor
    /// sequence, with one node, to StoreData.procElement.
    /// </summary>
    internal class ProcessElementMapper<b, c, a> : FSharpFunc<b, IEnumerable<c>>
      where b : XmlNode
    {
        public IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors;
        public a context;
        internal ProcessElementMapper(IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors, a context)
        {
            this.processors = processors;
            this.context = context;
        }

        public override  IEnumerable<c> Invoke(b origElement)
        {
          return StoreData.procElement<a, b, c>(context, processors, origElement);
        }
    }

    [Serializable]
    internal class ConcatSeqs<c> : FSharpFunc<IEnumerable<IEnumerable<c>>, IEnumerable<c>>
    {
        internal ConcatSeqs()
        {
        }

        /// <summary>
        /// Flattens a sequence of sequences lazily with Seq.concat, keeping the outer order.
        /// </summary>
        public override  IEnumerable<c> Invoke(IEnumerable<IEnumerable<c>> sources)
        {
          return SeqModule.Concat<IEnumerable<c>, c>(sources);
        }
    }

    [Serializable]
    internal class CollectElements<b, c> : FSharpFunc<IEnumerable<b>, IEnumerable<c>>
      where b : XmlNode
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<b, IEnumerable<c>> mapping;
        internal CollectElements(FSharpFunc<b, IEnumerable<c>> mapping)
        {
            this.mapping = mapping;
        }

        /// <summary>
        /// Seq.map followed by Seq.concat: nothing is processed until the result is enumerated, and
        /// each enumeration runs the mapping again for every node.
        /// </summary>
        public override  IEnumerable<c> Invoke(IEnumerable<b> source)
        {
            IEnumerable<IEnumerable<c>> mappedSeq = SeqModule.Map<b, IEnumerable<c>>(mapping, source);

          return SeqModule.Concat<IEnumerable<c>, c>(mappedSeq);
        }
    }

    internal partial class ProcessElementCollector<b, c, a> : FSharpFunc<b, IEnumerable<c>>
      where b : XmlNode
    {
        /// <summary>
        /// Same captured pair as ProcessElementMapper: the full processor sequence and the context
        /// passed to each of them.
        /// </summary>
        public IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors;
        public a context;
        internal ProcessElementCollector(IEnumerable<FSharpFunc<a, FSharpFunc<b, FSharpList<c>>>> processors, a context)
        {
            this.processors = processors;
            this.context = context;
        }
    }

    /// <summary>
    /// Wraps document processing as a unit function so JobCommon.time can run and measure it.
    /// </summary>
    internal class ProcessDocumentStep : FSharpFunc<Unit, FSharpList<Action>>
    {
        public XmlDocument doc;
        public FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<XmlElement, FSharpList<Action>>>> processors;
        public ProcessingContext procCtx;
        internal ProcessDocumentStep(XmlDocument doc, FSharpList<FSharpFunc<ProcessingContext, FSharpFunc<XmlElement, FSharpList<Action>>>> processors, ProcessingContext procCtx)
        {
            this.doc = doc;
            this.processors = processors;
            this.procCtx = procCtx;
        }

        public override  FSharpList<Action> Invoke(Unit _arg1)
        {
          // Runs procDocument with the document, the processor list and the context captured at
          // construction.
          return StoreData.procDocument<ProcessingContext, XmlElement, Action>(doc, processors, procCtx);
        }
    }

    internal class DeleteGroup : FSharpFunc<Tuple<string, IEnumerable<string>>, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public DataAccessLayer objectArg;
        internal DeleteGroup(DataAccessLayer objectArg)
        {
            this.objectArg = objectArg;
        }

        /// <summary>
        /// Receives one key and all values grouped under it, and issues a single Delete call for
        /// that group.
        /// </summary>
        public override  Unit Invoke(Tuple<string, IEnumerable<string>> tupledArg)
        {
            string arg00_ = tupledArg.Item1;
            IEnumerable<string> arg10_ = tupledArg.Item2;
          objectArg.Delete(arg00_, arg10_);
          return null;
        }
    }

    internal class RunDeletes : FSharpFunc<Unit, Unit>
    {
        public ProcessingContext procCtx;
        public IEnumerable<Tuple<string, string>> deletes;
        internal RunDeletes(ProcessingContext procCtx, IEnumerable<Tuple<string, string>> deletes)
        {
            this.procCtx = procCtx;
            this.deletes = deletes;
        }

        /// <summary>
        /// The data layer is read from the context at invoke time, so this uses the same instance
        /// the processors received.
        /// </summary>
        public override  Unit Invoke(Unit _arg2)
        {
          DataAccessLayer objectArg = procCtx.dataAccessLayer;
          return StoreData.exec<string, string>(new DeleteGroup(objectArg)).Invoke(deletes);
        }
    }

    internal class StoreGroup : FSharpFunc<Tuple<string, IEnumerable<XmlElement>>, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public DataAccessLayer objectArg;
        internal StoreGroup(DataAccessLayer objectArg)
        {
            this.objectArg = objectArg;
        }

        /// <summary>
        /// Receives one tag and all elements grouped under it, and issues a single StoreData call
        /// for that group.
        /// </summary>
        public override  Unit Invoke(Tuple<string, IEnumerable<XmlElement>> tupledArg)
        {
            string arg00_ = tupledArg.Item1;
            IEnumerable<XmlElement> arg10_ = tupledArg.Item2;
          objectArg.StoreData(arg00_, arg10_);
          return null;
        }
    }

    internal class RunAdds : FSharpFunc<Unit, Unit>
    {
        public ProcessingContext procCtx;
        public IEnumerable<Tuple<string, XmlElement>> adds;
        internal RunAdds(ProcessingContext procCtx, IEnumerable<Tuple<string, XmlElement>> adds)
        {
            this.procCtx = procCtx;
            this.adds = adds;
        }

        /// <summary>
        /// Groups the (tag, element) pairs by tag and stores each group through the context's data
        /// layer.
        /// </summary>
        public override  Unit Invoke(Unit _arg3)
        {
          DataAccessLayer objectArg = procCtx.dataAccessLayer;
          return StoreData.exec<string, XmlElement>(new StoreGroup(objectArg)).Invoke(adds);
        }
    }

    internal partial class TimedProcessDocument : FSharpFunc<Unit, Tuple<string, TimeSpan, TimeSpan, TimeSpan>>
    {
        /// <summary>
        /// The job context and document this timed step is built around, both set in the
        /// constructor.
        /// </summary>
        public JobContext context;
        public XmlDocument doc;
        internal TimedProcessDocument(JobContext context, XmlDocument doc)
        {
            this.context = context;
            this.doc = doc;
        }
    }
}
