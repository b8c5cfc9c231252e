/*
 * Runs a list of child jobs in order as one job, and exposes that list through both the generic
 * and non-generic list interfaces, each member forwarding to one private List. Init stores the
 * context's work request as an attribute. Run calls the base Run first, then runs each child with
 * the same context, logging every step. Non-IJob values passed to the object-typed members go
 * through an as cast, so they become null.
 */
using System;
using System.Collections.Generic;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.JobProcessor.Jobs {


	public class CompositeJob : AbstractJob, IList<IJob>, System.Collections.IList {
        private readonly List<IJob> jobs = new List<IJob>();

        public override void Init( JobContext context ) {
            base.Init( context );
            SetAttribute("WorkRequest", context.WorkRequest );
        }

		public override void Run(JobContext context) {
			base.Run (context);
			// The step counter is one-based, so with three children the log reads step 1 of 3
			// through step 3 of 3.
			int i = 1;
			int count = jobs.Count;
			// An exception from a child leaves this loop, and the remaining children do not run.
			foreach (IJob job in jobs) {
				Log.Info("running job {0} step {1} of {2} [{3}]", this.Name, i, count, job.Describe());
				job.Run(context);
				++i;
			}
		}

        #region IList<AbstractJob> members

		public int IndexOf(IJob item) {
			return jobs.IndexOf(item);
		}

		public void Insert(int index, IJob item) {
			jobs.Insert(index, item);
		}

		public void RemoveAt(int index) {
			jobs.RemoveAt(index);
		}

		public IJob this[int index] {
			get {
				return jobs[index];
			}
			set {
				jobs[index] = value;
			}
		}

		public void Add(IJob item) {
			jobs.Add(item);
		}

		public void Clear() {
			jobs.Clear();
		}

		public bool Contains(IJob item) {
			return jobs.Contains(item);
		}

		public void CopyTo(IJob[] array, int arrayIndex) {
			jobs.CopyTo(array, arrayIndex);
		}

		public int Count {
			get { return jobs.Count; }
		}

		public bool IsReadOnly {
			get { return false; }
		}

		public bool Remove(IJob item) {
			return jobs.Remove(item);
		}

        #endregion

        #region IEnumerable<AbstractJob> Members

		public IEnumerator<IJob> GetEnumerator() {
			return jobs.GetEnumerator();
		}

        #endregion

		#region IList legacy crap

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return jobs.GetEnumerator();
		}

        #endregion

        /// <summary>
        /// The returned index is that of the first occurrence, so adding a job already in the list
        /// reports its earlier position, not the new last one.
        /// </summary>
        public int Add(object value) {
			IJob job = value as IJob;
			jobs.Add(job);
			return jobs.IndexOf(job);
		}

		public bool Contains(object value) {
				return jobs.Contains(value as IJob);
		}

		public int IndexOf(object value) {
			return jobs.IndexOf(value as IJob);
		}

		public void Insert(int index, object value) {
			jobs.Insert(index, value as IJob);
		}

		public bool IsFixedSize {
			get { return false; }
		}

		public void Remove(object value) {
			jobs.Remove(value as IJob);
		}

		object System.Collections.IList.this[int index] {
			get {
				return jobs[index];
			}
			set {
				jobs[index] = value as IJob;
			}
		}

		public void CopyTo(Array array, int index) {
			// Goes through an object array so that the target Array's element type need only
			// accept the jobs as objects.
			object[] o = jobs.ToArray();
			o.CopyTo(array, index);
		}

		public bool IsSynchronized {
			get { return false; }
		}

		public object SyncRoot {
			// Locking on SyncRoot locks the inner list itself.
			get { return jobs; }
		}

        #endregion
    }
}
