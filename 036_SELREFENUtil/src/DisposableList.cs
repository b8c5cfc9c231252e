/*
 * List of disposable items whose removal methods dispose each item before dropping it, and whose
 * own Dispose clears the list and so disposes every element. These members hide the List<T> ones
 * with new rather than override them. Calls made through a List<T> or IList<T> reference therefore
 * remove items without disposing them.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util {

    public class DisposableList <T> : List <T>, IDisposable where T : IDisposable {

        public DisposableList () { }
        public DisposableList (IEnumerable <T> ienum) : base (ienum) { }
        public DisposableList (int capacity) : base (capacity) { }

        /// <summary>
        /// Disposes first and then removes; the result is the base Remove's flag saying whether the
        /// item was found.
        /// </summary>
        public new bool Remove (T item) {
            item.Dispose ();
            return base.Remove (item);
        }

        /// <summary>
        /// Matches are gathered first and removed in a second pass, because removing from the list
        /// while enumerating it would throw.
        /// </summary>
        public new int RemoveAll (Predicate <T> match) {
            List <T> matches = new List <T> ();
            foreach (T t in this) {
                if (match (t)) {
                    t.Dispose ();
                    matches.Add (t);
                }
            }
            foreach (T t in matches) {
                base.Remove (t);
            }
            return matches.Count;
        }

        public new void RemoveAt (int idx) {
            base[idx].Dispose ();
            base.RemoveAt (idx);
        }

        public new void RemoveRange (int idx, int count) {
            if (idx < 0 || count < 0) {
                throw new ArgumentOutOfRangeException ("index or count is less than zero");
            }
            // Example: with Count 5, idx 3 and count 3 the range ends at 6, which exceeds 5, so it
            // throws. idx equal to Count throws even when count is 0.
            if (idx >= Count || (idx + count) > Count) {
                throw new ArgumentException ("invalid range");
            }
            int end = idx + count;
            for (int i = idx; i < end; ++i) {
                this[i].Dispose ();
            }
            base.RemoveRange (idx, count);
        }

        public new void Clear () {
            foreach (var t in this) {
                t.Dispose ();
            }
            base.Clear ();
        }

        /// <summary>
        /// Dispose only clears, so the list itself stays usable and can be refilled afterwards.
        /// </summary>
        public void Dispose () {
            Clear ();
        }
      }
}
