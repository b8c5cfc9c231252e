/*
 * Contract for an application's setup step and for supplying its Windows services, all at once,
 * singly, or by name.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceProcess;

namespace SELREFEN.Util
{
    public interface IAppSupport
    {
        void Setup();

        ServiceBase[] GetServices();

        ServiceBase GetServiceInstance();

        ServiceBase[] GetServices(String name);
    }
}
