/*
 * Holds a type and constructor arguments and builds a new instance on every Create call through
 * Activator.CreateInstance. That call picks the constructor matching the arguments; the
 * one-argument constructor supplies none.
 */
using System;

namespace SELREFEN.Util
{
    public class Factory
    {
        private readonly object[] _arguments;
        private readonly Type _type;

        public Factory(Type type)
            : this(type, new object[]{})
        {
            _type = type;
        }

        public Factory(Type type, object[] arguments)
        {
            _arguments = arguments;
            _type = type;
        }

        public object Create()
        {
            return Activator.CreateInstance(_type, _arguments);
        }
    }
}
