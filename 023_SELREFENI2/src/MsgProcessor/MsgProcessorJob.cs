/*
 * Job run for each queued message file. It FEC-decodes the file into a FECDecoder folder under
 * Config.VolatileRoot, then passes it to a MsgDecoder that holds the decompress, decrypt, split,
 * headend, flag, transfer-id and Executioner steps. Any exception is logged and ends the job
 * without being rethrown.
 */
using System;
using System.IO;

using SELREFEN.I2.MsgEncode;
using SELREFEN.I2.MsgEncode.FEC;
using SELREFEN.I2.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgProcessor
{
	public class MsgProcessorJob : PropertyParamsJob
	{
		private readonly MsgContext msgContext;
		private MsgDecoder msgDecoder;

		public MsgProcessorJob(MsgContext msgContext)
		{
			this.msgContext = msgContext;
		}

		public string MsgFile { get; set; }

		public override void Run(JobContext context)
		{
			try
			{
				Log.Debug("processing {0}...", MsgFile);
				base.Run(context);

				string dataRoot = Path.Combine(Config.VolatileRoot, "FECDecoder");
				if (!Directory.Exists(dataRoot))
				{
					Directory.CreateDirectory(dataRoot);
				}
				// A false result means the file could not be rebuilt, so the job stops before any
				// decode step runs.
				if (!FecDecoder.DecodeFile(1405, MsgFile, dataRoot))
				{
					Log.Error("too much packet loss to rebuild file: {0}", MsgFile);
					return;
				}

				// give this to the context, which provides it to the workRequest exec jobs
				msgContext.QueueProperties = context.QueueProperties;

				// create msg decoder
				msgDecoder = new MsgDecoder();
				// SplitMsgStep receives this same decoder, so msgDecoder must be assigned before
				// the array is built. The steps share the job's MsgContext, whose QueueProperties
				// was just set from the job context.
				msgDecoder.UpdateDecodeChain(new IMsgDecodeStep[]
				{
					new MsgEncode.ProcessingSteps.GzipMsgEncoderDecoder(),
					new MsgDecoders.ExecMsgDecodeStep(msgContext),
					new MsgDecoders.CheckHeadendIdMsgDecodeStep(msgContext),
					new MsgDecoders.CheckStarFlagsDecodeStep(msgContext),
					new MsgDecoders.TransferIdMsgDecodeStep(msgContext), 
					new MsgEncode.ProcessingSteps.MsgDecryptStep(),
					new MsgEncode.ProcessingSteps.SplitMsgStep(msgDecoder)
				});
				// MsgFile is replaced by the path that Decode returns.
				MsgFile = msgDecoder.Decode(MsgFile);
			}
			catch (Exception ex)
			{
				Log.Error("error processing file: {0}, {1}", MsgFile, ex.Message);
				Log.Debug(ex);
			}
		}
	}
}
