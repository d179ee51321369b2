namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Backend.Connection;
    using Calnoren.Service.Backend.Network;
    using Calnoren.Service.Backend.VpnConnection;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Logging;
    using Foundation.Common.Networking.NetworkInterfaceStatus;
    using Foundation.Common.Rpc;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Tracking;
    using Foundation.NativeCrashReport;
    using Foundation.Update;
    using Foundation.Vpn;
    using Foundation.Vpn.Advanced;
    using Foundation.Vpn.Networking;
    using Foundation.Vpn.Sdk;
    using Foundation.Vpn.Security;

    public partial class ManagementChannelImpl
    {
        private const string LanguageCodeIso2Kind = "LanguageCodeIso2";
        private const string IsTrafficDivertedHolder = "IsTrafficDiverted";
        private const string SubscriptionProviderKind = "SubscriptionStatus";
        private const string GeneralSettingsKind = "GeneralSettingsData";
        private const string NetworkSettingsKind = "NetworkSettingsData";
        private const string TimeZoneKind = "TimeZone";
        private const string AutoLoginKey = "AutoLogin.Login";
        private const string AutoLoginPasswordKey = "AutoLogin.Password";

        private Valuable<Bool> WasConnected => _wasConnected;

        private Valuable<string> QuickLocations => _quickLocations;

        private Valuable<Bool> WasSurveyMonkeyCompleted => _wasSurveyMonkeyCompleted;

        private Valuable<SubscriptionConfiguration> ConfigProvider => _configProvider;

        private Valuable<TrafficStatisticsData> TrafficStatisticsProvider => _trafficStatisticsProvider;

        private Valuable<string> LanguageCodeIso2 => _languageCodeIso2;

        private Valuable<GeneralSettingsData> GeneralSettings => _generalSettings;

        private Valuable<NetworkSettingsData> NetworkSettings => _networkSettings;

        private Valuable<SubscriptionStatus> SubscriptionProvider => _subscriptionProvider;

        private Valuable<string> VirtualLocation => _virtualLocation;

        /// <summary>
        /// The names the client calls the diagnostics callbacks by.
        /// </summary>
        private enum DispatcherKind
        {
            GetRecentDiagnostics,
            MeasureNetworkQuality,
            SuggestBetterLocation,
            TestVpnConnection,
            TestDeviceNetwork,
            CheckCouldConnectToService,
            CheckWhetherConnectionOptimal,
            CheckDeviceConfiguration,
            CheckNativeCrash,
            TestVpnConnecting,
            TestVpnConnected
        }

        /// <summary>
        /// Names the member a log line is written from.
        /// </summary>
        private static class Identification
        {
            /// <summary>
            /// The compiler fills in the calling member's name when no argument is given. Passing a
            /// value overrides it.
            /// </summary>
            public static string TargetMethodName([CallerMemberName] string member = null) => member;
        }

        private IEventTracker ResolveEventTracker() => _serviceRegistry.GetInstance<IEventTracker>();

        private Task<UserAccount> GetUserAccountAsync()
        {
            var subscription = _subscriptionProvider.Value;
            // Anonymous subscriptions map to UserAccount.Null. The account is read from the
            // current subscription value, so the task is already complete.
            return Task.FromResult(subscription.IsAnonymous ? UserAccount.Null : new UserAccount(subscription.AccountNumber));
        }

        /// <summary>
        /// Signs in, in the background, with the account the installer left in the registry (the
        /// sign-in keeps it as the user's credentials), and removes it so it is used once.
        /// </summary>
        private void TryPerformAutoLogin(IDataContainer container)
        {
            // If the login is missing or empty, or the password can't be read, nothing is cleared
            // and both values stay for the next call.
            if (!container.TryRead(AutoLoginKey, out string login) || string.IsNullOrEmpty(login)
                || !container.TryReadSecure(AutoLoginPasswordKey, out var password))
            {
                return;
            }

            // Both values are cleared before the sign-in starts, so they are used once even if the
            // sign-in fails. A failed sign-in is only logged.
            container.TryWrite<string>(AutoLoginKey, null);
            container.TryWrite<string>(AutoLoginPasswordKey, null);
            Task.Run(() => _authenticationService.SignIn(login, password))
                .ContinueWith(t => Logger.Error(t.Exception, "Auto sign-in failed."), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// A null default local address is taken to mean there is no usable primary interface.
        /// </summary>
        private static bool CheckPrimaryInterfaceValid()
            => PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultLocalAddress() != null;

        private void HandleLanguageCodeIso2Changed(object sender, ValueEventArgs<string> args)
        {
            Logger.Info("UI language: {0}", args.Value);
            // Every language change is added to the global properties, so later tracked events
            // carry the new language.
            _globalPropertiesEventBuilder.AddGlobalProperties(new Dictionary<string, object> { ["language"] = args.Value });
        }

        private static void RunUpdate(IServiceRegistry serviceRegistry)
        {
            var configurator = serviceRegistry.GetInstance<IUpdateConfigurator>();
            // Configuration runs on the thread pool, so this returns at once. A failure is only
            // logged and doesn't stop startup.
            Task.Run(() => configurator.Configure())
                .ContinueWith(t => Logger.Error(t.Exception, "The updater could not be configured."), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void StartNativeCrashMonitoring(IServiceRegistry serviceRegistry)
            => serviceRegistry.GetInstance<INativeCrashMonitor>().Start();

        /// <summary>
        /// One Diagnostics instance is shared by everyone who resolves it.
        /// </summary>
        private static void RegisterDiagnostics(IServiceRegistrar registrar) => registrar.RegisterSingleton<Diagnostics>();

        private static void RegisterDiagnosticsModule(IServiceRegistrar registrar) => new global::Srv.Infrastructure.DiagnosticsModule().Register(registrar);

        private static void RegisterFirstRunAndGracefulChecker(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IFirstRunService, FirstRunService>();
            registrar.RegisterSingleton<IGracefulChecker, global::Service.SrvService>();
        }

        private static void RegisterConfigurationManager(IServiceRegistrar registrar) => registrar.RegisterSingleton<IConfigurationManager, ConfigurablePropertiesManager>();

        private static void RegisterServiceStateAggregator(IServiceRegistrar registrar) => registrar.RegisterSingleton<IServiceStateAggregatorInternal, ServiceStateAggregator>();

        private static void RegisterVpnConnectionConfigurator(IServiceRegistrar registrar) => registrar.RegisterSingleton<IVpnConnectionConfigurator, global::Services.Vpn.MultiplatformSpecificConfiguration>();

        private static void RegisterProviderDecorators(IServiceRegistrar registrar)
        {
            registrar.RegisterSingletonDecorator<INetworkChangePropertiesProvider, Desktop.Network.NetworkChangePropertiesProvider>();
            registrar.RegisterSingletonDecorator<IBlockFilterPropertiesProvider, global::Srv.Infrastructure.BlockFilterPropertiesProviderDecorator>();
        }

        private static void RegisterUpdateNotificator(IServiceRegistrar registrar) => registrar.RegisterSingleton<IUpdateNotificator, global::Notifications.UpdateNotificator>();

        private static void RegisterSdConfigAndExtProcConfiguration(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<ISdConfigService, global::Dalnono.Service.Common.Service.SdConfigService>();
            registrar.RegisterSingleton<IExtProcConfiguration, ExtProcConfiguration>();
        }

        private static void RegisterConnectionAnalyticsParameters(IServiceRegistrar registrar)
            => registrar.RegisterSingleton<Foundation.Analytics.ConnectionAnalytics.ConnectionAnalyticsParametersBase, global::Srv.Infrastructure.ConnectionAnalyticsParameters>();

        private static void RegisterLoggerConfiguration(IServiceRegistrar registrar) => registrar.RegisterSingleton<ILoggerConfiguration, LoggerConfiguration>();

        private const string _errFunctionFailed = "Function {0} failed.";
        private const string _errGetVersionStringFailed = "The version string could not be read.";
        /// <summary>
        /// nameof makes each value equal to its own identifier, so VPN_PAID_ONLY holds
        /// "VPN_PAID_ONLY". Renaming one of these changes the key it stands for.
        /// </summary>
        private const string VPN_PAID_ONLY = nameof(VPN_PAID_ONLY);
        private const string LastTimeDisconnectedUpsellDisplayed = nameof(LastTimeDisconnectedUpsellDisplayed);
        private const string Undefined = nameof(Undefined);
        private const string Vouchers = nameof(Vouchers);
        private const string ActivationVouchers = nameof(ActivationVouchers);

        private readonly UserCredentials _userSettings;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        private readonly LocationsProvider _locationsProvider;
        private readonly AccountFacade _accountFacade;
        private readonly ICertificatePolicyProvider _certificatePolicyProvider;
        private readonly HelpContentLocationQueryStrategy _helpContentLocationQueryStrategy;
        private readonly EventMessageBroker _eventMessageBroker;
        /// <summary>
        /// Starts empty, so a read before the first statistics event returns an empty array, not
        /// null.
        /// </summary>
        private UserTrafficStatistics[] _usersTrafficStatistics = new UserTrafficStatistics[0];
        private string _chosenQuickLocation;

        private IVpnConnectionService Connection => _vpnConnectionService;

        /// <summary>
        /// A new query object is built on each access. It reads the channel's state only when
        /// enumerated.
        /// </summary>
        private UserSettingsMetadataQuery MetadataQuery => new UserSettingsMetadataQuery(this);

        /// <summary>
        /// The provider is resolved from the registry on every access.
        /// </summary>
        private IEnumerable<UserSetting> ProvidedUserSettings
            => ((IUserSettingsProvider)_serviceRegistry.GetInstance<NetworkSecurityManager>()).Query();

        private async Task ManagementChannelOperationAsync(Action action, [CallerMemberName] string caller = "")
        {
            try
            {
                // Awaiting rethrows the delegate's own exception, not an AggregateException.
                await Task.Run(action).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in management channel operation '{0}'", caller);
                // The client gets only the innermost exception's message under the operation's
                // name. The full exception and its stack trace are kept only in the log.
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        private async Task<T> ManagementChannelOperationAsync<T>(Func<T> func, [CallerMemberName] string caller = "")
        {
            try
            {
                // Same contract as the non-generic overload. The result passes through unchanged
                // on success.
                return await Task.Run(func).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in management channel operation '{0}'", caller);
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Registers the user settings the registry's providers contribute that are not known yet.
        /// </summary>
        private void InitializeCachedSettings()
        {
            foreach (var setting in ProvidedUserSettings)
            {
                _userSettingsManager.RegisterSetting(setting);
            }
        }

        private Task Connect(ConnectionParameters parameters)
            => _vpnConnectionService.ConnectTo(parameters.ConnectionName, parameters.Reason);

        private async Task PerformDisconnect(ConnectionReason reason)
        {
            await _vpnConnectionService.Disconnect(MapConnectionReason(reason)).ConfigureAwait(false);
            // The flag is cleared only after Disconnect completes. If Disconnect throws, the flag
            // keeps its earlier value.
            _wasConnected.Value = Bool.False;
        }

        /// <summary>
        /// This product keeps no custom privacy-forwarding rules, so the tunnel takes TCP.
        /// </summary>
        private static bool HasCustomPrivacyForwardingBuiltInRules() => false;

        /// <summary>
        /// While connected, a change of the machine's networks reconnects the tunnel.
        /// </summary>
        private void SetupNetworkMonitoring()
        {
            // Removing before adding keeps at most one subscription, so calling this twice still
            // gives one reconnect per network change.
            _networkChangeManager.NetworkChanged -= HandleNetworkChangedWhileConnected;
            _networkChangeManager.NetworkChanged += HandleNetworkChangedWhileConnected;
        }

        private void CleanupNetworkMonitoring() => _networkChangeManager.NetworkChanged -= HandleNetworkChangedWhileConnected;

        /// <summary>
        /// Event handlers must return void, so nothing awaits this. NetworkChanged returns before
        /// the reconnect finishes.
        /// </summary>
        private async void HandleNetworkChangedWhileConnected(object sender, EventArgs args) => await Reconnect();

        private IConnectionManager InitializeConnectionManager(IServiceRegistry serviceRegistry)
            => serviceRegistry.GetInstance<IConnectionManager>();

        /// <summary>
        /// After a wake-up: signs in again with the kept credentials, then reconnects if the tunnel was up before.
        /// </summary>
        private async Task LoginAndInitializeService()
        {
            var login = _userSettings.Login;
            var password = _userSettings.Password;
            // Sign-in is tried only when both the login and the password are non-empty.
            if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
            {
                try
                {
                    await _authenticationService.SignIn(login, password).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Sign-in after wake-up failed.");
                }
            }

            // Resume runs whether the sign-in was skipped, succeeded or failed.
            await InternalOnResume().ConfigureAwait(false);
        }

        /// <summary>
        /// Re-applies the premium-dependent network-change setting once the constructor has wired it.
        /// </summary>
        private void UpdatePremiumSetting()
        {
            // Until both are set, this call does nothing, and the setting is applied later.
            if (_networkChangePropertiesProvider != null && _userStatus != null)
            {
                UpdateNetworkChangeManagerEnabledState();
            }
        }

        /// <summary>
        /// The package's paid time ends within the low-days threshold (or has ended).
        /// </summary>
        private static bool EndGracePeriodExpiringSoon(SubscriptionPackage package)
            => package.ExpiresAt - DateTime.UtcNow < TimeSpan.FromDays(UpsellConstants.LowDaysThreshold);

        /// <summary>
        /// The package has run out while the account is still signed in.
        /// </summary>
        private static bool LoginGracePeriodActivated(SubscriptionPackage package) => package.HasExpired;

        private Task<SubmitReviewResponse> InternalSubmitReview(Review review) => _reviewService.SubmitReview(review);

        private Task<TicketRequest> InternalSubmitTicketRequest(TicketRequest request) => _ticketService.CreateTicketRequest(request);

        /// <summary>
        /// Only one of the account's quick locations can be chosen.
        /// </summary>
        private async Task<bool> InternalChooseQuickConnect(string location)
        {
            var locations = await _serviceRegistry.GetInstance<IQuickLocationsHolder>().GetQuickLocations().ConfigureAwait(false);
            // The match ignores case, but the caller's spelling is what gets stored. An empty list
            // rejects every location.
            if (!locations.Contains(location, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            _chosenQuickLocation = location;
            return true;
        }

        private Task<UserTrafficStatistics[]> InternalGetUsersTrafficStatistics() => Task.FromResult(_usersTrafficStatistics);

        /// <summary>
        /// The whole array reference is replaced, and later reads return this same instance.
        /// </summary>
        private void KeepUsersTrafficStatistics(object sender, ValueEventArgs<UserTrafficStatistics[]> args) => _usersTrafficStatistics = args.Value;

        /// <summary>
        /// Paid-only builds give the VPN to premium users only.
        /// </summary>
        private Task<bool> OnQueryVpnPolicy() => Task.FromResult(!IsPaidOnly() || _userStatus.IsPremium);

        /// <summary>
        /// Reads the trialware status and tells the clients.
        /// </summary>
        private async Task<TrialwareStatus> OnStatusInquiryAsync()
        {
            var status = await GetTrialwareStatus().ConfigureAwait(false);
            // Clients are told about every status read here, including the caller's own query.
            _eventsBroadcaster.OnTrialwareStatusChanged(status);
            return status;
        }

        private Task LogoutAsync() => InternalSignOut();

        /// <summary>
        /// Log texts of the connection and upsell handling.
        /// </summary>
        private static class Msg
        {
            public const string CannotDetectVpnConnection = "Cannot detect the VPN connection.";
            public const string CannotDetectNetworkForLocation = "Cannot detect a network for the location.";
            public const string EmptyLogin = "The login is empty.";
            public const string EmptyPassword = "The password is empty.";
            public const string UnknownVpnConnectionReasonType = "Unknown VPN connection reason {0}.";
            public const string FailedToUpdateRegistryDataContainerValue = "Failed to update the registry value.";
            public const string FailedToDecodeLineContentWhenUpdatingActivationVouchersFromInstaller = "Failed to decode a line of the installer's activation vouchers.";
            public const string FailedToProcessFromInstaller = "Failed to process {0} from the installer.";
            public const string FailedToUpdateActivationVouchersFromInstaller = "Failed to update the activation vouchers from the installer.";
            public const string SubscriptionStatusChangedEvent = "Subscription status changed: {0}";
            public const string IsAnonymousAccountSoRequestBannerUpsell = "Anonymous account: requesting the banner upsell.";
            public const string LoginGracePeriodActivatedSoRequestBannerUpsell = "Login grace period activated: requesting the banner upsell.";
            public const string NotAnonymousAndLoginGracePeriodNotActivatedSoCancelBanner = "Not anonymous and no login grace period: no banner.";
        }

        /// <summary>
        /// The provided user settings, each with the values stored for it.
        /// </summary>
        private sealed class UserSettingsMetadataQuery
        {
            private readonly ManagementChannelImpl _channel;

            public UserSettingsMetadataQuery(ManagementChannelImpl channel)
            {
                _channel = channel;
            }

            /// <summary>
            /// Nothing is cached. Each enumeration queries the registry's provider again and reads
            /// each setting's current values.
            /// </summary>
            public IEnumerable<(Guid Key, UserSettingValue Property)> GetUserSettingsMetadata()
                => _channel.ProvidedUserSettings.Select(s => (s.Key, _channel._userSettingsManager.QuerySetting(s.Key)));
        }
    }
}
