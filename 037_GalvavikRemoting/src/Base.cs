/*
 * Abstract remotable root class that gives each derived element an Id and a Valid flag.
 */
using System;

namespace Galvavik.Remoting
{
    public abstract class Base : System.MarshalByRefObject
    {
        public abstract int Id { get; }
        public abstract bool Valid { get; }
    }
}
