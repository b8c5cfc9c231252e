/*
 * Declares a describable task that can be started and stopped, and the events it raises for start,
 * stop and exceptions.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SELREFEN.Util.Task
{
    public delegate void TaskEvent(ITask task);

    public delegate void ExceptionEvent(ITask task, Exception e);

    public interface ITask : SELREFEN.Util.IDescribable
    {
        event TaskEvent Started;
        event TaskEvent Stopped;
        event ExceptionEvent Exception;
        void Start();
        void Stop();
    }
}
