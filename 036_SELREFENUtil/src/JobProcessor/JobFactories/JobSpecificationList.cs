/*
 * Wraps a List<JobSpecification> and exposes it through both the generic and the non-generic IList
 * interfaces, forwarding every call to the inner list. The non-generic members convert with as, so
 * a value that is not a JobSpecification is treated as null. It is added or inserted as a null
 * entry, and searched for or removed as null.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor.JobFactories
{
    public sealed class JobSpecificationList : IList<JobSpecification>, System.Collections.IList
    {
        private readonly List<JobSpecification> jobs = new List<JobSpecification>();

        public int IndexOf(JobSpecification item)
        {
            return jobs.IndexOf(item);
        }

        public void Insert(int index, JobSpecification item)
        {
            jobs.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            jobs.RemoveAt(index);
        }

        public JobSpecification this[int index]
        {
            get
            {
                return jobs[index];
            }
            set
            {
                jobs[index] = value;
            }
        }

        public void Add(JobSpecification item)
        {
            jobs.Add(item);
        }

        public void Clear()
        {
            jobs.Clear();
        }

        public bool Contains(JobSpecification item)
        {
            return jobs.Contains(item);
        }

        public void CopyTo(JobSpecification[] array, int arrayIndex)
        {
            jobs.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return jobs.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(JobSpecification item)
        {
            return jobs.Remove(item);
        }

        public System.Collections.Generic.IEnumerator<JobSpecification> GetEnumerator()
        {
            return jobs.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return jobs.GetEnumerator();
        }

        /// <summary>
        /// The returned index comes from IndexOf, which gives the first equal entry, so adding an
        /// item that is already present returns the index of its earlier copy.
        /// </summary>
        public int Add(object value)
        {
            JobSpecification js = value as JobSpecification;
            jobs.Add(js);
            return jobs.IndexOf(js);
        }

        public bool Contains(object value)
        {
            return jobs.Contains(value as JobSpecification);
        }

        public int IndexOf(object value)
        {
            return jobs.IndexOf(value as JobSpecification);
        }

        public void Insert(int index, object value)
        {
            jobs.Insert(index, value as JobSpecification);
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public void Remove(object value)
        {
            jobs.Remove(value as JobSpecification);
        }

        object System.Collections.IList.this[int index]
        {
            get
            {
                return jobs[index];
            }
            set
            {
                jobs[index] = value as JobSpecification;
            }
        }

        /// <summary>
        /// Copying goes through an object array, so the target may be any Array whose element type
        /// can hold JobSpecification items.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            object[] items = jobs.ToArray();
            items.CopyTo(array, index);
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// The list does no locking of its own; callers that share it must lock on SyncRoot
        /// themselves, and SyncRoot is the inner list.
        /// </summary>
        public object SyncRoot
        {
            get { return jobs; }
        }
    }
}
