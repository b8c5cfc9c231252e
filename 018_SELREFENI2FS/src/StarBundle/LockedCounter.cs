/*
 * Keeps a running count and decimal sum of samples, updating both under one per-instance lock so
 * concurrent Add calls keep them in step.
 */
using System;
using Microsoft.FSharp.Core;

namespace SELREFEN.I2.FS.StarBundle {
  public static class LockedCounter {
    [Serializable]
    public class Counter {
      internal object counterType;
      internal object _lock;
      internal int count;
      internal decimal sum;

      public Counter(object counterType)
      {
        this.counterType = counterType;
        this._lock = new object();
        this.count = 0;
        this.sum = 0.0M;
      }

      /// <summary>
      /// Counts one more sample and adds its value to the sum.
      /// </summary>
      public void Add(decimal value)
      {
        // Holding the lock across both updates stops another Add from interleaving between them.
        lock (this._lock)
        {
          this.count++;
          this.sum += value;
        }
      }
    }


  }
}
