using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceProcess;

namespace SELREFEN.Util
{
    /// <summary>
    /// Within SELREFEN.Util, an unqualified EventHandler means this parameterless delegate, not
    /// System.EventHandler.
    /// </summary>
    public delegate void EventHandler();
}
