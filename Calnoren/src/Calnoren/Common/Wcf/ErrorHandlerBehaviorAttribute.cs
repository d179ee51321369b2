using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using NLog;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// A service behavior that logs the errors the service's operations leave unhandled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorHandlerBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                // Every channel dispatcher gets this handler, so errors on all endpoints of the
                // host reach HandleError.
                channelDispatcher.ErrorHandlers.Add(this);
            }
        }

        /// <summary>
        /// Faults the operations sent on purpose are not logged again; the session stays open either way.
        /// </summary>
        public bool HandleError(Exception error)
        {
            // The innermost exception is tested, so a FaultException wrapped in another exception,
            // such as one from a task, is still not logged.
            var cause = error.GetBaseException();
            if (!(cause is FaultException))
            {
                Log.Error(cause, "Unhandled error in an operation of the service.");
            }

            return true;
        }

        /// <summary>
        /// Leaves the fault that WCF built unchanged.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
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
