using System;

namespace SELREFEN.Util.Performance.Lite
{
    /// <summary>
    /// Fixed-size buffer of the latest samples: once full, each Add replaces the oldest one.
    /// </summary>
    public class CircularArray<T>
    {
        private readonly T[] items;
        private int next;

        public CircularArray(uint capacity)
        {
            if (capacity == 0) throw new ArgumentOutOfRangeException("capacity", "must hold at least one sample");
            items = new T[capacity];
        }

        public int Count { get; private set; }

        public int Capacity { get { return items.Length; } }

        public bool IsFull { get { return Count == items.Length; } }

        /// <summary>
        /// The sample that the next Add replaces once the array is full.
        /// </summary>
        public T Oldest { get { return IsFull ? items[next] : items[0]; } }

        public void Add(T item)
        {
            items[next] = item;
            next = (next + 1) % items.Length;
            if (Count < items.Length) Count++;
        }

        public void Clear()
        {
            Array.Clear(items, 0, items.Length);
            next = 0;
            Count = 0;
        }
    }
}
