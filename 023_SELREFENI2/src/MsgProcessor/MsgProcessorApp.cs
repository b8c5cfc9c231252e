/*
 * Hosts the message processor. Setup builds a JobProcessor with a high-priority queue and a
 * routine queue, registers MsgProcessorJob for each, starts it, and then exposes
 * MsgProcessorWCFService over net.tcp. Incoming WCF calls reach Process, which turns a message
 * file path into a WorkRequest on the queue matching its priority.
 */
using System;

using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.Task;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.JobProcessor.JobFactories;
using SELREFEN.Util.Logging;

using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.I2.MsgProcessor.WCF;


using System.ServiceModel;

namespace SELREFEN.I2.MsgProcessor
{
	public class MsgProcessorApp : I2App
	{
		private static readonly string HighPriQueueName = "HighPriority";
		private static readonly string RoutineQueueName = "Routine";

		private static readonly string ProcHighPriMsgWorkReq = "processHighPriMsg";
		private static readonly string ProcRoutineMsgWorkReq = "processMsg";

		private WCFTask wcf;
		private JobProcessor processor;

		public static new MsgProcessorApp Instance
		{
			get { return (MsgProcessorApp)instance; }
		}

		/// <summary>
		/// Enqueue errors are logged rather than rethrown, so the WCF caller never sees them. The
		/// MsgFile parameter key matches the MsgProcessorJob.MsgFile property.
		/// </summary>
		public void Process(string path, bool highPriority)
		{
			try
			{
				WorkRequest wr = new WorkRequest();
				wr.JobName = highPriority ? ProcHighPriMsgWorkReq : ProcRoutineMsgWorkReq;
				wr.Parameters["MsgFile"] = path;

				Log.Debug("Process(path=\"{0}\", highPri={1})", path, highPriority);
				processor.Enqueue(wr);
			}
			catch (Exception ex)
			{
				Log.Error("error enqueueing msg file: {0}, {1}\n{2}", path, ex.Message, ex);
			}
		}

		protected override void Setup(string[] args)
		{
			// setup main properties
			LogFileName = "MsgProcessor";
			RemotingPort = "13005";

			// setup main services
			base.Setup(args);

			// setup JobProcessor
			processor = new JobProcessor();
			processor.AddJobQueue(HighPriQueueName);
			processor.AddJobQueue(RoutineQueueName);

			JobTypeFactoryDictionary djf = new JobTypeFactoryDictionary();
			// Each job type gets a separate MsgContext, and each queue name given here must match
			// an AddJobQueue call above.
			djf.Add(ProcHighPriMsgWorkReq, HighPriQueueName, typeof(MsgProcessorJob), new MsgContext());
			djf.Add(ProcRoutineMsgWorkReq, RoutineQueueName, typeof(MsgProcessorJob), new MsgContext());
			processor.AddJobFactory(djf);

			// startup services
			TaskManager.StartTask(processor);

			NetTcpBinding nettcpbinding = new NetTcpBinding();
			// An unlimited receive timeout stops the binding from dropping idle client
			// connections.
			nettcpbinding.ReceiveTimeout = TimeSpan.MaxValue;
			wcf = new WCFTask(typeof(MsgProcessorWCFService), typeof(IMsgProcessor), Config.MsgProcessor.RemotingUri, nettcpbinding);
			// The WCF host starts after the processor, so the first incoming call can already
			// enqueue work.
			TaskManager.StartTask(wcf);
		}
	}
}
