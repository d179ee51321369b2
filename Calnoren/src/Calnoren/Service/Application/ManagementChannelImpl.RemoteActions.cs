/*
 * Wraps the channel's remote operations so that any failure is logged and rethrown as the fault
 * built by CreateFaultException, and exposes user-setting metadata in its RPC form. Each
 * PerformRemoteAction overload awaits the delegate it is given, with zero to three arguments and
 * with or without a result. On any exception it logs the full error under the caller's name and
 * throws a fault that carries only the innermost exception's message.
 */
using Foundation.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using NLog;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using UserSetting = Calnoren.Service.Common.UserSetting;
using KeyedValueMetadata = Calnoren.Common.Rpc.KeyedValueMetadata;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        #region Private methods

        /// <summary>
        /// The caller string labels both the log entry and the fault, so pass the public
        /// operation's name.
        /// </summary>
        private static async Task<T> PerformRemoteAction<T>(Func<Task<T>> action, string caller)
        {
            try
            {
                // The await must stay inside the try: returning the task unawaited would let its
                // failure escape the catch, unlogged and not turned into a fault.
                return await action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                // GetBaseException follows the InnerException chain to its end. For example, an
                // AggregateException wrapping an InvalidOperationException yields the inner
                // message, and only that text reaches the fault, while the stack trace stays in
                // the log.
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        private static async Task PerformRemoteAction(Func<Task> action, string caller)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// The argument overloads take a method plus its arguments and invoke it inside the try, so
        /// an exception thrown while it starts is caught too.
        /// </summary>
        private static async Task<T> PerformRemoteAction<TArg1, T>(Func<TArg1, Task<T>> action,
            TArg1 arg1, string caller)
        {
            try
            {
                return await action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        private static async Task<T> PerformRemoteAction<TArg1, TArg2, T>(Func<TArg1, TArg2, Task<T>> action, TArg1 arg1, TArg2 arg2, string caller)
        {
            try
            {
                return await action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        private static async Task<T> PerformRemoteAction<TArg1, TArg2, TArg3, T>(Func<TArg1, TArg2, TArg3, Task<T>> action,
            TArg1 arg1, TArg2 arg2, TArg3 arg3, string caller)
        {
            try
            {
                return await action(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        private static async Task PerformRemoteAction<TArg1>(Func<TArg1, Task> action,
            TArg1 arg1, string caller)
        {
            try
            {
                await action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        private static async Task PerformRemoteAction<TArg1, TArg2>(Func<TArg1, TArg2, Task> action,
            TArg1 arg1, TArg2 arg2, string caller)
        {
            try
            {
                await action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "{0} error", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        #endregion

        public KeyedValueMetadata[] GetUserSettingsMetadata()
        {
            // ToArray runs the query at once, and each entry copies its Key and its Property's
            // Value.
            return MetadataQuery.GetUserSettingsMetadata().Select(o => new KeyedValueMetadata()
            {
                Key = o.Key,
                Value = o.Property.Value
            }).ToArray();
        }
    }
}
