/*
 * Sets up the executioner process. After the base setup it loads the shared config and builds a
 * job processor whose factories read jobs from two assemblies. It then gives every JobQueue value
 * a queue and a thread priority, starts the processor and a WCF service task, and queues the
 * startup jobs. WCF calls reach the processor through the static Instance. Stop disposes the board
 * instance before the base shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SELREFEN.I2.Executioner.WCF;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using NetTcpBinding = System.ServiceModel.NetTcpBinding;

using SELREFEN.I2.WCF;

using JobQueue = SELREFEN.I2.JobFactory.JobQueue;


namespace SELREFEN.I2.Executioner
{
   public  class ExecutionerApp : I2App
   {
      /// <summary>
      /// The cast fails if the shared app instance is some other I2App subclass.
      /// </summary>
      public static ExecutionerApp Instance { get { return (ExecutionerApp)I2App.instance; } }

      ///<summary>
      /// The <see cref="JobProcessor"/> used by this service.
      ///</summary>
      public JobProcessor Processor { get; private set; }

      /// <summary>
      /// Hosts IExecutioner; it is built in Setup and started as a task after the processor.
      /// </summary>
      private WCFTask wcf;

      protected override void Setup(string[] args)
      {
         // Both values are assigned before base.Setup(args), so they are already set while the
         // base setup runs.
         LogFileName = "Executioner";
         RemotingPort = "13003";

         base.Setup(args);

         Util.Config.LoadConfigFile(Path.Combine(Util.Config.ConfigRoot, "I2AppConfig.xml"));

         Processor = new JobProcessor("Executioner.Main");

         // Send and receive have no time limit, so Execute calls that wait for a long job are not
         // cut off; open and close are limited to ten minutes.
         NetTcpBinding binding = new NetTcpBinding()
                                     {
                                         ReceiveTimeout = TimeSpan.MaxValue,
                                         SendTimeout = TimeSpan.MaxValue,
                                         OpenTimeout = TimeSpan.FromMinutes(10),
                                         CloseTimeout = TimeSpan.FromMinutes(10)
                                     };

         wcf = new WCFTask(typeof (ExecutionerWCFService), typeof (IExecutioner), Util.Config.Executioner.RemotingUri, binding);

         // Both factories below get the same list, so job types and job functions are looked up in
         // the executable and in the F# library beside it.
         List<string> assemblyPaths = new List<string> { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.Executioner.exe"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.I2FSharpLib.dll") };
         Processor.AddJobFactory(new JobTypeFactoryReflection(assemblyPaths));
         Processor.AddJobFactory(new JobFuncFactoryReflection(assemblyPaths));

         // Enum.GetName gives the same string as q.ToString() below, so the fallback loop skips
         // every queue named here.
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.Jobs1), ThreadPriority.AboveNormal);

         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.ProcessingAnf), ThreadPriority.Normal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.Publishing), ThreadPriority.Normal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.ReschedulingK2s), ThreadPriority.Normal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.FeedingNowCasts), ThreadPriority.Normal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.Other), ThreadPriority.BelowNormal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.SystemJobs), ThreadPriority.BelowNormal);

         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.L3ProgramUploadAid), ThreadPriority.BelowNormal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.LaserPlus), ThreadPriority.BelowNormal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.InteractiveControls), ThreadPriority.BelowNormal);
         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.VideoGenerating), ThreadPriority.BelowNormal);

         Processor.AddJobQueue(Enum.GetName(typeof(JobQueue), JobQueue.IdleJobs), ThreadPriority.Lowest);

         // Every other queue that a job may name runs at normal priority.
         foreach (JobQueue q in Enum.GetValues(typeof(JobQueue)))
         {
            // The Exists check adds only the missing names, so the explicit priorities above are
            // kept and no queue is added twice.
            if (!Processor.GetQueues().Exists(existing => existing.Name == q.ToString()))
               Processor.AddJobQueue(q.ToString(), ThreadPriority.Normal);
         }

         // The processor starts before the WCF task, so requests arriving over the service go to a
         // running processor.
         TaskManager.StartTask(Processor);
         TaskManager.StartTask(wcf);



         // Startup work is queued as request strings of the same form the WCF service accepts.
         Processor.EnqueueJob(@"clearANF()");
         Processor.EnqueueJob(@"bulletinJob(Startup=True)");

         // start headline processing
         Processor.EnqueueJob(@"headlineJob()");
      }




      

      protected override void Stop()
      {
         Log.Debug("Disposing Board Instance");
         // The board instance is disposed before base.Stop() runs.
         Common.BoardInstance.DisposeInstance();
         base.Stop();
      }

      
   }
}
