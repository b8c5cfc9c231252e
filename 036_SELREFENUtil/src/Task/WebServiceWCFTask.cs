/*
 * Runs a WCF REST service as a task. The constructor builds a WebServiceHost at the given address,
 * adds one endpoint for the contract and binding, and turns off exception details in faults. Start
 * opens the host and then signals start. Stop closes the host when it is still open or opening,
 * then stops the base task and signals stop. The host is created once per instance, and a closed
 * WCF host cannot be opened again.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
    
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Task
{
    public class WebServiceWCFTask : AbstractTask
    {
        #region Nested type: EndPointDefinition

        /// <summary>
        /// Describes one endpoint; a null EndpointBehaviors means no extra behaviors are attached
        /// to it.
        /// </summary>
        public class EndPointDefinition
        {
            public string Address { get; set; }
            public Binding Binding { get; set; }
            public IEnumerable <IEndpointBehavior> EndpointBehaviors { get; set; }
        }

        #endregion

        private readonly WebServiceHost svcHost;

        /// <summary>
        /// Reached only through the public constructor, which adds the endpoint afterwards; new Uri
        /// throws UriFormatException for a malformed address.
        /// </summary>
        private WebServiceWCFTask (Type serviceType, string address)
        {
            var uri = new Uri (address);
            svcHost = new WebServiceHost (serviceType, uri);
        }

        public WebServiceWCFTask (Type serviceType, Type serviceInterface, string address, Binding binding) : this (serviceType, address)
        {
            // The same address serves as both the host's base address and the single endpoint's
            // address.
            var ep = new EndPointDefinition {Address = address, Binding = binding, EndpointBehaviors = null};
            Init (serviceInterface, new List<EndPointDefinition> {ep});
        }

        public override void Start ()
        {
            base.Start ();
            // Open follows base.Start, and SignalStart runs only after Open returns, so an
            // exception from Open leaves the start unsignalled.
            svcHost.Open ();
            Log.Info ("Service {0} is open", svcHost.Description.Name);
            SignalStart ();
        }

        public override void Stop ()
        {
            // Closing a faulted host would throw, and a host already closed or closing needs no
            // call, so only the remaining states lead to Close.
            if (svcHost.State != CommunicationState.Closed &&
                svcHost.State != CommunicationState.Closing &&
                svcHost.State != CommunicationState.Faulted)
            {
                Log.Info("Service {0} is closing", svcHost.Description.Name);
                svcHost.Close();
            }
            base.Stop();
            SignalStop();
        }

        private void Init (Type serviceInterface, IEnumerable <EndPointDefinition> endPointDefinitions)
        {
            try
            {
                // Exception details are not sent in faults to clients of this host.
                SetExceptionDetailBehavior ();
                foreach (var def in endPointDefinitions)
                {
                    // Each definition adds its own endpoint for the same contract; behaviors are
                    // appended only when the definition supplies them.
                    ServiceEndpoint ep = svcHost.AddServiceEndpoint (serviceInterface, def.Binding, new Uri (def.Address));
                    if (def.EndpointBehaviors != null)
                    {
                        foreach (var behavior in def.EndpointBehaviors)
                        {
                            ep.Behaviors.Add (behavior);
                        }
                    }
                }
            }
            catch (CommunicationException e)
            {
                // A communication failure while adding endpoints is logged as a warning and not
                // rethrown, so the host keeps whichever endpoints were added before it.
                Log.Warning (e.Message);
            }    
        }

        private void SetExceptionDetailBehavior ()
        {
            var found = false;
            foreach (var iServiceBehavior in svcHost.Description.Behaviors)
            {
                var debugBehavior = iServiceBehavior as ServiceDebugBehavior;
                if (debugBehavior != null)
                {
                    // Every ServiceDebugBehavior already on the host is switched off, and one is
                    // added only when none was found.
                    debugBehavior.IncludeExceptionDetailInFaults = false;
                    found = true;
                }
            }
            if (!found)
            {
                var debugBehavior = new ServiceDebugBehavior {IncludeExceptionDetailInFaults = false};
                svcHost.Description.Behaviors.Add(debugBehavior);
            }
        }

    }

}
