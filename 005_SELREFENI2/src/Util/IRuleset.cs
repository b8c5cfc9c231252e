/*
 * Contract for a disposable ruleset that takes module globals and evaluates named XML documents
 * into a T.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SELREFEN.Util;

namespace SELREFEN.I2.Util
{
    public interface IRuleset<T> : IDisposable
    {
        void AddDefaultModuleGlobal(string name, object value);
        T Evaluate(IDictionary<string, XmlDocument> data);
    }
}
