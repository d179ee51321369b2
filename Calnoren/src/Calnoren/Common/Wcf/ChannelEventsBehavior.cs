/*
 * Raises ChannelConnected once per client session. Applied as a service behavior, it registers
 * itself as a message inspector on every endpoint of the host. Each incoming request then passes
 * through AfterReceiveRequest, which records the request's session id in a shared set and fires
 * the event only the first time that id appears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// A service behavior that raises <see cref="ChannelConnected"/> for each new client session.
    /// </summary>
    /// <remarks>
    /// Sessions are told apart by their id when their first message arrives: Mono calls neither
    /// channel initializers nor hands the channel to message inspectors.
    /// </remarks>
    public sealed class ChannelEventsBehavior : IChannelEvents, IServiceBehavior, IDispatchMessageInspector
    {
        /// <summary>
        /// Session ids already seen. Every access locks on the set itself.
        /// </summary>
        private readonly HashSet<string> _sessions = new HashSet<string>();

        public event EventHandler ChannelConnected;

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (var endpoint in channelDispatcher.Endpoints)
                {
                    // Registering the instance here is what makes AfterReceiveRequest run for each
                    // message on that endpoint.
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var session = OperationContext.Current?.SessionId;
            bool added;
            lock (_sessions)
            {
                // HashSet.Add returns false for an id already present, so only a session's first
                // message sets added. A null id, as on a sessionless binding, never does.
                added = session != null && _sessions.Add(session);
            }

            if (added)
            {
                // Invoked after the lock is released, so handlers run without holding it.
                ChannelConnected?.Invoke(this, EventArgs.Empty);
            }

            // No correlation state is needed, since BeforeSendReply does nothing.
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
