namespace Calnoren.Service.Application
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Calnoren.Common.Rpc;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Logging;
    using Foundation.Common.Networking.NetworkInterfaceStatus;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Tracking;
    using Foundation.NativeCrashReport;
    using Foundation.Update;
    using Foundation.Vpn;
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
            public static string TargetMethodName([CallerMemberName] string member = null) => member;
        }

        private IEventTracker ResolveEventTracker() => _serviceRegistry.GetInstance<IEventTracker>();

        private Task<UserAccount> GetUserAccountAsync()
        {
            var subscription = _subscriptionProvider.Value;
            return Task.FromResult(subscription.IsAnonymous ? UserAccount.Null : new UserAccount(subscription.AccountNumber));
        }

        /// <summary>
        /// Signs in, in the background, with the account the installer left in the registry (the
        /// sign-in keeps it as the user's credentials), and removes it so it is used once.
        /// </summary>
        private void TryPerformAutoLogin(IDataContainer container)
        {
            if (!container.TryRead(AutoLoginKey, out string login) || string.IsNullOrEmpty(login)
                || !container.TryReadSecure(AutoLoginPasswordKey, out var password))
            {
                return;
            }

            container.TryWrite<string>(AutoLoginKey, null);
            container.TryWrite<string>(AutoLoginPasswordKey, null);
            Task.Run(() => _authenticationService.SignIn(login, password))
                .ContinueWith(t => Logger.Error(t.Exception, "Auto sign-in failed."), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static bool CheckPrimaryInterfaceValid()
            => PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultLocalAddress() != null;

        private void HandleLanguageCodeIso2Changed(object sender, ValueEventArgs<string> args)
        {
            Logger.Info("UI language: {0}", args.Value);
            _globalPropertiesEventBuilder.AddGlobalProperties(new Dictionary<string, object> { ["language"] = args.Value });
        }

        private static void RunUpdate(IServiceRegistry serviceRegistry)
        {
            var configurator = serviceRegistry.GetInstance<IUpdateConfigurator>();
            Task.Run(() => configurator.Configure())
                .ContinueWith(t => Logger.Error(t.Exception, "The updater could not be configured."), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void StartNativeCrashMonitoring(IServiceRegistry serviceRegistry)
            => serviceRegistry.GetInstance<INativeCrashMonitor>().Start();

        private static void ConfigureModule3(IServiceRegistrar registrar) => registrar.RegisterSingleton<Diagnostics>();

        private static void ConfigureModule4(IServiceRegistrar registrar) => new global::Srv.Infrastructure.DiagnosticsModule().Register(registrar);

        private static void ConfigureModule5(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IFirstRunService, FirstRunService>();
            registrar.RegisterSingleton<IGracefulChecker, global::Service.SrvService>();
        }

        private static void ConfigureModule6(IServiceRegistrar registrar) => registrar.RegisterSingleton<IConfigurationManager, ConfigurablePropertiesManager>();

        private static void ConfigureModule7(IServiceRegistrar registrar) => registrar.RegisterSingleton<IServiceStateAggregatorInternal, ServiceStateAggregator>();

        private static void ConfigureModule8(IServiceRegistrar registrar) => registrar.RegisterSingleton<IVpnConnectionConfigurator, global::Services.Vpn.MultiplatformSpecificConfiguration>();

        private static void ConfigureModule9(IServiceRegistrar registrar)
        {
            registrar.RegisterSingletonDecorator<INetworkChangePropertiesProvider, Desktop.Network.NetworkChangePropertiesProvider>();
            registrar.RegisterSingletonDecorator<IBlockFilterPropertiesProvider, global::Srv.Infrastructure.BlockFilterPropertiesProviderDecorator>();
        }

        private static void ConfigureModule10(IServiceRegistrar registrar) => registrar.RegisterSingleton<IUpdateNotificator, global::Notifications.UpdateNotificator>();

        private static void ConfigureModule11(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<ISdConfigService, global::Dalnono.Service.Common.Service.SdConfigService>();
            registrar.RegisterSingleton<IExtProcConfiguration, ExtProcConfiguration>();
        }

        private static void ConfigureModule12(IServiceRegistrar registrar)
            => registrar.RegisterSingleton<Foundation.Analytics.ConnectionAnalytics.ConnectionAnalyticsParametersBase, global::Srv.Infrastructure.ConnectionAnalyticsParameters>();

        private static void ConfigureModule13(IServiceRegistrar registrar) => registrar.RegisterSingleton<ILoggerConfiguration, LoggerConfiguration>();
    }
}
