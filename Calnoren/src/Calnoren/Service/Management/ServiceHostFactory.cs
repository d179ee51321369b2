using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common;

namespace Calnoren.Service.Management
{
    /// <summary>
    /// Opens the WCF host of the management channel.
    /// </summary>
    public static class ServiceHostFactory
    {
        /// <summary>
        /// The appSettings key of the channel's address.
        /// </summary>
        public const string AddressSetting = "ManagementChannelAddress";

        /// <summary>
        /// Hosts <paramref name="instance"/> (a single instance) as <see cref="IManagementChannel"/> on
        /// NetTcpBinding without security, at the address in the config file, and opens the host.
        /// </summary>
        public static async Task<ICommunicationObject> CreateAsync(object instance, IEnumerable<IServiceBehavior> behaviors)
        {
            Guard.NotNull(instance, nameof(instance));
            var address = ConfigurationManager.AppSettings[AddressSetting]
                ?? throw new ConfigurationErrorsException("The setting " + AddressSetting + " is missing.");
            var host = new ServiceHost(instance);
            var endpoint = host.AddServiceEndpoint(typeof(IManagementChannel), new NetTcpBinding(SecurityMode.None), address);
            foreach (var behavior in behaviors)
            {
                host.Description.Behaviors.Add(behavior);
            }

            // .NET Framework adds the instance's behavior attributes itself, Mono only its ServiceBehavior.
            foreach (var behavior in instance.GetType().GetCustomAttributes(true).OfType<IServiceBehavior>())
            {
                if (!host.Description.Behaviors.Contains(behavior.GetType()))
                {
                    host.Description.Behaviors.Add(behavior);
                }
            }

            foreach (var operation in endpoint.Contract.Operations)
            {
                TaskResultBehavior.Apply(operation);
            }

            await Task.Factory.FromAsync(host.BeginOpen, host.EndOpen, null).ConfigureAwait(false);
            return host;
        }

        /// <summary>
        /// Mono describes a Task-returning operation as a synchronous one returning the task and does
        /// not wait for it: the reply is declared with the task's result type, and the synchronous
        /// invoker is wrapped by one that waits for the task and hands on its result. .NET Framework
        /// describes such operations as task-based (no synchronous method) and is left alone.
        /// </summary>
        private sealed class TaskResultBehavior : IOperationBehavior
        {
            private readonly PropertyInfo _resultProperty;

            private TaskResultBehavior(PropertyInfo resultProperty)
            {
                _resultProperty = resultProperty;
            }

            public static void Apply(OperationDescription operation)
            {
                var returnType = operation.SyncMethod?.ReturnType;
                if (returnType == null || !typeof(Task).IsAssignableFrom(returnType))
                {
                    return;
                }

                var generic = returnType.IsGenericType;
                operation.Messages[1].Body.ReturnValue.Type = generic ? returnType.GetGenericArguments()[0] : typeof(void);
                operation.Behaviors.Add(new TaskResultBehavior(generic ? returnType.GetProperty(nameof(Task<object>.Result)) : null));
            }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                if (dispatchOperation.Invoker.IsSynchronous)
                {
                    dispatchOperation.Invoker = new TaskResultInvoker(dispatchOperation.Invoker, _resultProperty);
                }
            }

            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
            {
            }

            public void Validate(OperationDescription operationDescription)
            {
            }
        }

        private sealed class TaskResultInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _invoker;
            private readonly PropertyInfo _resultProperty;

            public TaskResultInvoker(IOperationInvoker invoker, PropertyInfo resultProperty)
            {
                _invoker = invoker;
                _resultProperty = resultProperty;
            }

            public bool IsSynchronous => true;

            public object[] AllocateInputs() => _invoker.AllocateInputs();

            /// <summary>
            /// A failure of the task is thrown wrapped as the synchronous invoker throws the
            /// operation's own exceptions, so the dispatcher turns it into a fault the same way.
            /// </summary>
            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                var task = (Task)_invoker.Invoke(instance, inputs, out outputs);
                try
                {
                    task.GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    throw new TargetInvocationException(e);
                }

                return _resultProperty?.GetValue(task);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => throw new NotSupportedException();

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => throw new NotSupportedException();
        }
    }
}
