/*
 * Hosts one service type at a single address: the constructor builds the host, turns on exception
 * details in faults and adds one endpoint for the given contract and binding; Start opens the host
 * before signalling the start, and Stop closes or aborts it before signalling the stop.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// Task that hosts a WCF service with a ServiceHost at one address (the ServiceHost twin of
    /// WebServiceWCFTask): the host opens on Start and closes on Stop.
    /// </summary>
    public class WCFTask : AbstractTask
    {
        private readonly ServiceHost svcHost;

        public WCFTask(Type serviceType, Type serviceInterface, string address, Binding binding)
        {
            Name = serviceType.Name;
            SetDetails(string.Format("WCFTask({0} at {1})", serviceInterface.Name, address));
            svcHost = new ServiceHost(serviceType, new Uri(address));
            var debug = svcHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            // The host may already carry this behavior from configuration; then only its flag is
            // set, since adding a second behavior of the same type throws.
            if (debug == null)
            {
                svcHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
            }
            else
            {
                debug.IncludeExceptionDetailInFaults = true;
            }
            svcHost.AddServiceEndpoint(serviceInterface, binding, address);
        }

        public ServiceHost Host { get { return svcHost; } }

        public override void Start()
        {
            base.Start();
            svcHost.Open();
            Log.Info("Service {0} is open at {1}", svcHost.Description.Name, svcHost.BaseAddresses[0]);
            SignalStart();
        }

        public override void Stop()
        {
            // Only an opened or opening host is closed; any other state but closed is aborted,
            // since Close on a faulted host throws.
            if (svcHost.State == CommunicationState.Opened || svcHost.State == CommunicationState.Opening)
            {
                Log.Info("Service {0} is closing", svcHost.Description.Name);
                svcHost.Close();
            }
            else if (svcHost.State != CommunicationState.Closed)
            {
                svcHost.Abort();
            }
            base.Stop();
            SignalStop();
        }
    }
}
