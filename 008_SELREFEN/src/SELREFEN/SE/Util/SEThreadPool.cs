/*
 * Runs queued work on a fixed number of threads started in the constructor. Add enqueues under a
 * lock and releases the semaphore once, so each count lets one worker dequeue one item. Wait adds
 * one more count per thread; a worker that takes a count and finds the queue empty stops. Wait
 * then joins every thread and rethrows the collected worker exceptions as one. Disposing calls
 * Wait when it has not run yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SELREFEN.Util;

namespace SELREFEN.SE.Util
{
    public class SEThreadPool : Disposable
    {
        public delegate void Processor(object data);

        private class WorkReq
        {
            Processor worker;
            object data;

            public WorkReq(Processor worker, object data)
            {
                this.worker = worker;
                this.data = data;
            }

            public Processor Worker { get => worker; set => worker = value; }
            public object Data { get => data; set => data = value; }
        }

        private int maxActive;
        private bool waitCalled = false;
        /// <summary>
        /// Starts at zero, so workers block until Add or Wait releases counts.
        /// </summary>
        private Semaphore semaphore = new Semaphore(0, Int32.MaxValue);
        private Queue<WorkReq> queue = new Queue<WorkReq>();        
        private Thread[] threads;
        private List<Exception> exceptions = new List<Exception>();

        public SEThreadPool(int maxActive)
        {
            this.maxActive = maxActive;

            threads = new Thread[maxActive];
            for(int i=0; i<maxActive; i++)
            {
                threads[i] = new Thread(Runner);
                threads[i].Start();
            }
        
        }

        public void Add(Processor p, object data)
        {
            lock(queue)
            {
                queue.Enqueue(new WorkReq(p, data));
            }

            semaphore.Release();
        }

        public void Wait()
        {
            waitCalled = true;

            // Total counts become items plus threads: with 3 threads and 5 items, 8 counts; 5
            // dequeue items, then each thread finds the queue empty and exits.
            semaphore.Release(maxActive);

            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            if(exceptions.Count > 0)
            {
                Exception all = new Exception("SEThread Pool Exception");
                for(int i=0; i<exceptions.Count; i++)
                {
                    // Each worker exception is stored in Data under its index, 0 to Count-1.
                    all.Data.Add(i, exceptions[i]);
                }

                throw all;
            }
        }

        protected override void DisposeManaged()
        {
            base.DisposeManaged();

            if(!waitCalled)
            {
                Wait();
            }
        }

        private void Runner()
        {
            try
            {
                while(semaphore.WaitOne())
                {
                    WorkReq item = null;
                    lock (queue)
                    {                        
                        try
                        {
                            item = queue.Dequeue();
                        }
                        catch (InvalidOperationException)
                        {
                            // An empty queue marks the end of work; leaving the lock statement
                            // releases the lock.
                            break;
                        }
                    }

                    try
                    {
                        item.Worker(item.Data);
                    }
                    catch (Exception x)
                    {
                        // Several workers can fail at once, so the shared list is locked.
                        lock (exceptions)
                        {
                            exceptions.Add(x);
                        }
                    }
                }
            }
            catch(Exception)
            {

            }
        }
    }
}
