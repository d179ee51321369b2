/*
 * Implements the settings and support operations of the management channel, along with the helpers
 * behind them. Each public settings operation hands its work to a SafeInvoke overload. That
 * overload runs the delegate, logs any exception with the operation name, and rethrows it as a
 * FaultException carrying a GenericOperationFault. Setters apply incoming data to
 * SettingsStore.Default and then call Save, in that order. Static helpers build the product
 * description, with a channel value taken from a quirk or from the client tag, and convert the
 * local time zone to an IANA id; notification events from the service registry are forwarded to
 * _eventsBroadcaster.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Immutable;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Debugging;
    using Foundation.Extensions;
    using Foundation.Vpn.Sdk;
    using Calnoren.Common;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Common.Wcf;
    using NLog;
    using Foundation.NativeCrashReport;
    using Foundation.Update;
    using Calnoren.Service.Management;
    using Foundation.Common.NotificationChannel;
    using Foundation.Premium;
    using System.Linq;
    using Calnoren.Common.Support;
    using TimeZoneConverter;

    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        //  Methods  ------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetTimeZone()
        {
            var timeZoneInfo = TimeZoneInfo.Local;

            // TZConvert maps Windows ids such as "W. Europe Standard Time" to IANA ids such as
            // "Europe/Berlin". When no mapping exists, the original id is logged as a warning and
            // an empty string is returned instead of throwing.
            if (TZConvert.TryWindowsToIana(timeZoneInfo.Id, out var result))
            {
                return result;
            }

            Logger.Warn(CultureInfo.InvariantCulture, ProtectedStrings.Get(2760), timeZoneInfo.Id);
            return string.Empty;
        }

        /// <summary>
        /// Builds the product description from the executing assembly, the current process and a
        /// tag value kept in the given data container.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IProductInstance CreateProductInstance(IDataContainer dataContainer)
        {
            // The tag is a stored value created with a key and a default. This same provider
            // instance feeds both Tag and, through CreateChannelProvider, Channel.
            var tag = dataContainer.CreateValuable<string>(ProtectedStrings.Get(2864), ProtectedStrings.Get(2888));
            var clientTagProvider = CreateChannelProvider(tag);

            var assembly = typeof(ManagementChannelImpl).Assembly;

            // FullImageName falls back to an empty string when MainModule is null. Brand reuses
            // the same protected string as the first alternative canonical name.
            return new ProductInstance
            {
                FullImageName = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                DisplayName = assembly.GetProductName(),

                PrimaryCanonicalName = ProtectedStrings.Get(2916),

                AlternativeCanonicalNames = ImmutableArray.Create(
                    ProtectedStrings.Get(2946),
                    ProtectedStrings.Get(2956)),

                Brand = ProtectedStrings.Get(2946),
                DeviceHash = UserHash.Provider,

                PackageId = ProtectedStrings.Get(2986),
                Tag = tag,
                Channel = clientTagProvider,

                Release = assembly.GetProductRelease(),
                Version = assembly.GetProductVersion()
            };
        }

        /// <summary>
        /// Resolves the channel from two candidate providers, which Coalesce combines into a single
        /// provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IValueProvider<string> CreateChannelProvider(IValueProvider<string> clientTagProvider)
        {
            // The client tag is projected through ExtractLocationParamFrom, which takes its second
            // '-'-separated field, to get one candidate channel value.
            var parsedProductTagProvider = clientTagProvider
                .Project<string, string>(ExtractLocationParamFrom);

            // The quirk-backed provider sits ahead of the value parsed from the client tag, so
            // this array order is the order in which the candidates reach Coalesce.
            var providers = new IValueProvider<string>[]
            {
                Quirks.Instance.Get<string>(ProtectedStrings.Get(3040)),
                parsedProductTagProvider
            };

            return providers.Coalesce();
        }

        /// <summary>
        /// Subscribes both handlers to services resolved from the registry. Events accept duplicate
        /// subscriptions, so calling this twice would forward each notification twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeNotificationChannel(IServiceRegistry serviceRegistry)
        {
            INotificationChannelService<MarketingMessage> marketingChannelService = serviceRegistry.GetInstance<INotificationChannelService<MarketingMessage>>();
            INotificationChannelService<NotificationMetadata> notificationChannelService = serviceRegistry.GetInstance<INotificationChannelService<NotificationMetadata>>();
            marketingChannelService.NotificationReceived += this.HandleMarketingNotificationReceived;
            notificationChannelService.NotificationReceived += this.HandleNotificationReceived;
        }

        /// <summary>
        /// Forwards the notification payload unchanged to the events broadcaster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNotificationReceived(object sender, ValueEventArgs<NotificationMetadata> args)
        {
            this._eventsBroadcaster.OnNotification(args.Value);
        }

        /// <summary>
        /// Forwards the marketing message payload unchanged to the events broadcaster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleMarketingNotificationReceived(object sender, ValueEventArgs<MarketingMessage> args)
        {
            this._eventsBroadcaster.OnMarketingMessage(args.Value);
        }

        /// <summary>
        /// Every SafeInvoke overload follows one pattern: run the delegate, log any exception with
        /// the operation name, and rethrow it as a fault. The caller parameter defaults to the
        /// calling member's name through CallerMemberName. The public operations below pass an
        /// explicit protected string instead, and that string becomes the fault's Operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TResult>(Func<Task<TResult>> action, [CallerMemberName] string caller = null)
        {
            try
            {
                // Awaiting inside the try is what routes a faulted task into the catch. Returning
                // the task without awaiting it would let its exception escape this wrapper.
                return await action.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                // GetBaseException follows InnerException down to the innermost exception. For
                // example, a TargetInvocationException wrapping an IOException yields the
                // IOException message as the fault's Problem.
                var problem = ex.GetBaseException().Message;
                // A new FaultException is thrown, so the original stack trace survives only in the
                // log entry written just above.
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Same pattern as the parameterless overload, with the single argument forwarded unchanged
        /// to the delegate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TResult>(Func<TArg1, Task<TResult>> action, TArg1 arg1, [CallerMemberName] string caller = null)
        {
            try
            {
                return await action.Invoke(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Two-argument variant of the same pattern; both arguments are forwarded in order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TResult>(Func<TArg1, TArg2, Task<TResult>> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string caller = null)
        {
            try
            {
                return await action.Invoke(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Three-argument variant of the same pattern.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, Task<TResult>> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string caller = null)
        {
            try
            {
                return await action.Invoke(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// These overloads take delegates that return a plain Task. The await inside the try
        /// catches both a synchronous throw from action.Invoke and a failure of the returned task.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync(Func<Task> action, [CallerMemberName] string caller = null)
        {
            try
            {
                await action.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1>(Func<TArg1, Task> action, TArg1 arg1, [CallerMemberName] string caller = null)
        {
            try
            {
                await action.Invoke(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2>(Func<TArg1, TArg2, Task> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string caller = null)
        {
            try
            {
                await action.Invoke(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2, TArg3>(Func<TArg1, TArg2, TArg3, Task> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string caller = null)
        {
            try
            {
                await action.Invoke(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Synchronous counterparts. Exceptions thrown while the delegate runs are caught. A lazy
        /// result, such as an unenumerated query, is returned before it runs, though, so its errors
        /// fall outside the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TResult>(Func<TResult> action, [CallerMemberName] string caller = null)
        {
            try
            {
                return action.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TResult>(Func<TArg1, TResult> action, TArg1 arg1, [CallerMemberName] string caller = null)
        {
            try
            {
                return action.Invoke(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string caller = null)
        {
            try
            {
                return action.Invoke(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string caller = null)
        {
            try
            {
                return action.Invoke(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke(Action action, [CallerMemberName] string caller = null)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1>(Action<TArg1> action, TArg1 arg1, [CallerMemberName] string caller = null)
        {
            try
            {
                action.Invoke(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2>(Action<TArg1, TArg2> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string caller = null)
        {
            try
            {
                action.Invoke(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string caller = null)
        {
            try
            {
                action.Invoke(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ProtectedStrings.Get(3070), caller);
                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Builds the fault sent back to the client. Operation and Problem carry the caller name
        /// and the innermost exception message, while the reason text is a fixed protected string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static FaultException<GenericOperationFault> CreateFaultException(string operation, string problem)
        {
            return new FaultException<GenericOperationFault>(
                new GenericOperationFault
                {
                    Operation = operation,
                    Problem = problem
                },
                ProtectedStrings.Get(3100)
            );
        }

        /// <summary>
        /// ReadGeneralSettings is passed as a method group. The explicit second argument replaces
        /// the CallerMemberName default, so the fault's Operation is that string rather than this
        /// method's name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GeneralSettingsData GetGeneralSettings()
        {
            return SafeInvoke<GeneralSettingsData>(ReadGeneralSettings, ProtectedStrings.Get(3136));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGeneralSettings(GeneralSettingsData settings)
        {
            SafeInvoke(() =>
            {
                // Apply runs before Save. If ApplyTo throws, Save is skipped and the exception is
                // turned into a fault.
                settings.ApplyTo(SettingsStore.Default);
                SettingsStore.Default.Save();
            }, ProtectedStrings.Get(3176));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkSettingsData GetNetworkSettings()
        {
            return SafeInvoke<NetworkSettingsData>(ReadNetworkSettings, ProtectedStrings.Get(3216));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNetworkSettings(NetworkSettingsData settings)
        {
            // Same apply-then-save order as SetGeneralSettings, here with the network settings
            // data.
            SafeInvoke(() =>
            {
                settings.ApplyTo(SettingsStore.Default);
                SettingsStore.Default.Save();
            }, ProtectedStrings.Get(3256));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigurablePropertyMetadata[] GetAdvancedConfiguration()
        {
            // GetConfigurationProperties runs inside the wrapper, so any failure while building
            // the metadata array reaches the client as a GenericOperationFault.
            return SafeInvoke<ConfigurablePropertyMetadata[]>(GetConfigurationProperties, ProtectedStrings.Get(3296));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties)
        {
            SafeInvoke(() =>
            {
                // Select is lazy, so ToBacking runs only when the sequence is enumerated, which is
                // still inside this lambda; its exceptions therefore become faults too. A null
                // properties array makes Select throw ArgumentNullException, which is likewise
                // reported as a fault.
                var backingProperties = properties.Select(property => property.ToBacking());
                ConfigurableProperties.SetBackingProperties(SettingsStore.Default, backingProperties);
                // Save comes only after SetBackingProperties has returned, so a failure while
                // applying the properties skips it.
                SettingsStore.Default.Save();
            }, ProtectedStrings.Get(3348));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KeyedValueMetadata[] QueryUserSettings(Guid[] keys)
        {
            return SafeInvoke(() =>
            {
                // ToArray materialises the results inside the try. A lazy sequence returned from
                // here would be enumerated by the caller after SafeInvoke had returned, outside
                // its catch.
                return UserSettings.GetAll(keys).Select(setting => new KeyedValueMetadata
                {
                    Key = setting.Key,
                    Value = setting.Value
                }).ToArray();
            }, ProtectedStrings.Get(3406));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUserSettings(KeyedValueMetadata[] settings)
        {
            SafeInvoke(() =>
            {
                // Conversion from KeyedValueMetadata to KeyedValue happens only when this sequence
                // is enumerated. That can be no earlier than the SetAll call, which is still
                // within the try.
                var values = settings.Select(setting => new KeyedValue
                {
                    Key = setting.Key,
                    Value = setting.Value
                });
                UserSettings.SetAll(values);
            }, ProtectedStrings.Get(3444));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<Section[]> GetSections(string locale)
        {
            // Unlike the settings operations, GetSections and CreateVote are not wrapped in
            // SafeInvoke. Exceptions from the registry lookup or the support channel therefore
            // propagate as they are, without logging or conversion to a GenericOperationFault.
            var supportChannel = ServiceRegistry.Instance.GetInstance<ISupportChannel>();
            return await supportChannel.GetSections(locale);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<Vote> CreateVote(Vote vote)
        {
            // The vote is handed to the support channel, and whatever it returns goes back to the
            // caller.
            var supportChannel = ServiceRegistry.Instance.GetInstance<ISupportChannel>();
            return await supportChannel.CreateVote(vote);
        }
    }
}
