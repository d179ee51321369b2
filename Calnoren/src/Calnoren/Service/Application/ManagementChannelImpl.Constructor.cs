/*
 * Builds the management channel's whole runtime in one constructor. It sets the process-wide TLS
 * protocols and creates registry-backed values for persisted settings and state. Those values,
 * along with a set of modules and diagnostics callbacks, go into a service registry. Once the
 * registry is built, most collaborators are taken from it, handlers are attached to network,
 * session, settings and subscription changes, and startup work such as auto-login, update and
 * crash monitoring begins. Values must exist before they are registered, and the registry must be
 * built before anything is resolved; the graceful checker is marked running only as the last step.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Wcf;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Network;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.DataPath;
    using Foundation.Analytics;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Logging;
    using Foundation.Common.Networking;
    using Foundation.Common.NotificationChannel;
    using Foundation.Common.Rpc;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Telemetry;
    using Foundation.Common.Threading;
    using Foundation.Common.Tracking;
    using Foundation.NativeCrashReport;
    using Foundation.Premium;
    using Foundation.Update;
    using Foundation.Vpn;
    using Foundation.Vpn.BandwidthLimit;
    using Foundation.Vpn.Common;
    using Foundation.Vpn.Networking;
    using Foundation.Vpn.Sdk;
    using Foundation.Vpn.ServiceDiscovery;
    using NLog;

    public partial class ManagementChannelImpl
    {
        /// <summary>
        /// The JIT is told never to inline this constructor, so it always keeps its own stack
        /// frame.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ManagementChannelImpl(IChannelEvents channelEvents)
        {
            // A thread-safe, string-keyed cache of Type objects that other parts of this partial
            // class can share across threads.
            _typeCache = new ConcurrentDictionary<string, Type>();

            // Two separate async locks, so code guarded by the power-events lock and code guarded
            // by the UI-connected lock do not block each other.
            _servicePowerEventsLock = new AsyncLock();
            _uiConnectedLock = new AsyncLock();

            // Unlike the values below, this one is created in memory rather than in the registry
            // container, so it starts as false on every construction; it is still registered in
            // the service registry under IsTrafficDivertedHolder.
            _isTrafficDiverted = Valuable.Create(Bool.False);

            // channelEvents is checked here, before its only use further down, where
            // ChannelConnected is subscribed.
            Guard.NotNull(channelEvents, nameof(channelEvents));

            // ServicePointManager.SecurityProtocol is a static, process-wide setting, so this
            // choice of TLS 1.0, 1.1 and 1.2 applies to later ServicePointManager-based
            // connections anywhere in the process, including those made by the modules built
            // below.
            System.Net.ServicePointManager.SecurityProtocol
                    = System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11
                    | System.Net.SecurityProtocolType.Tls12;

            // The broadcaster is created early because dispatcher exception handling is wired to
            // it right away and the EventMessageBroker built near the end reuses the same
            // instance.
            _eventsBroadcaster =
                    new Service.Management.ManagementEventAsyncBroadcaster();

            InitializeDispatcherExceptionHandling(_eventsBroadcaster);

            // The root container comes first: the per-class container is opened from it, and both
            // the product instance and the registry builder receive it.
            _rootRegistryDataContainer = new RegistryDataContainer("REGISTRY_ROOT_PATH");
            // The decorator receives the ResolveEventTracker method rather than a tracker
            // instance, because the registry that could supply one is built only further down.
            _eventTracker =
                    new Service.Backend.Tracking.Decorators.LazyEventTrackerDecorator(
                            ResolveEventTracker);

            // Opens a child container named after the class; the cast assumes Open returns a
            // RegistryDataContainer, and every persisted value below lives in this child.
            _registryDataContainer = (RegistryDataContainer)
                    _rootRegistryDataContainer.Open(nameof(ManagementChannelImpl));

            // Each persisted value uses a key made from nameof expressions plus a default, here
            // "ManagementChannelImpl.WasConnected" with false. Renaming the property therefore
            // changes the key, and a value stored under the old name would no longer be read.
            _wasConnected =
                    _registryDataContainer.CreateValuable<Bool>(
                            nameof(ManagementChannelImpl) + "." + nameof(WasConnected),
                            false);

            _quickLocations =
                    _registryDataContainer.CreateValuable<string>(
                            nameof(ManagementChannelImpl) + "." + nameof(QuickLocations),
                            null);

            _wasSurveyMonkeyCompleted =
                _registryDataContainer.CreateValuable<Bool>(
                    nameof(ManagementChannelImpl) + "." + nameof(WasSurveyMonkeyCompleted),
                    false);

            // The default is SubscriptionConfiguration.Undefined, so until something is stored,
            // readers see the undefined configuration rather than null.
            _configProvider =
                    _registryDataContainer.CreateValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(ConfigProvider),
                            SubscriptionConfiguration.Undefined);
            // Created through CreateSecureValuable rather than CreateValuable, as are the general
            // and network settings; the default here is TrafficStatisticsData.Empty.
            _trafficStatisticsProvider = _registryDataContainer.CreateSecureValuable(
                    nameof(ManagementChannelImpl) + "." + nameof(TrafficStatisticsProvider),
                    TrafficStatisticsData.Empty);

            // Starts as "en" when nothing is stored; changes are handled by
            // HandleLanguageCodeIso2Changed, which is attached near the end.
            _languageCodeIso2 =
                    _registryDataContainer.CreateValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(LanguageCodeIso2),
                            "en");
            _generalSettings =
                    _registryDataContainer.CreateSecureValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(GeneralSettings),
                            new GeneralSettingsData());

            _networkSettings =
                    _registryDataContainer.CreateSecureValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(NetworkSettings),
                            new NetworkSettingsData());
            // The static default settings store is given these same valuable instances before the
            // registry is built, so code reading SettingsStore.Default and code resolving
            // GeneralSettingsKind or NetworkSettingsKind share one object each.
            SettingsStore.Default.GeneralSettings = _generalSettings;
            SettingsStore.Default.NetworkSettings = _networkSettings;

            // A comparer is passed here as well as a default. A separate proxy with
            // EnablementsComparer drives HandleSubscriptionChanged below.
            _subscriptionProvider =
                    _registryDataContainer.CreateValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(SubscriptionProvider),
                            SubscriptionStatus.Undefined,
                            SubscriptionStatus.DataContractComparer);

            // The key comes from nameof on the field itself, giving
            // "ManagementChannelImpl._gdprPolicyAcceptedHolder", so renaming this field changes
            // the stored key.
            _gdprPolicyAcceptedHolder =
                _registryDataContainer.CreateValuable(
                    nameof(ManagementChannelImpl) + "." + nameof(_gdprPolicyAcceptedHolder),
                    Bool.False);

            // Defaults to the code of VpnLocation.Default; HandleVirtualLocationChanged is
            // attached to it after the registry is built.
            _virtualLocation =
                    _registryDataContainer.CreateValuable(
                            nameof(ManagementChannelImpl) + "." + nameof(VirtualLocation),
                            VpnLocation.Default.Code);

            // Not persisted: GetTimeZone supplies the value, and the result is registered under
            // TimeZoneKind like the stored values.
            _timeZone = ValueProvider.Create(GetTimeZone);

            _isPaidOnly = _registryDataContainer.CreateValuable(
                    nameof(ManagementChannelImpl) + "." + nameof(IsPaidOnly),
                    Bool.False);

            _bundleState = _registryDataContainer.CreateValuable(
                nameof(ManagementChannelImpl) + "." + nameof(BundleState),
                new BundleState());

            // This key joins the two names without a dot, giving
            // "ManagementChannelImplClientState", the same string used when it is registered
            // below.
            _clientState = _registryDataContainer.CreateValuable(
                nameof(ManagementChannelImpl) + nameof(ClientState),
                new ClientState());

            // The product instance is built from the root container and is both the builder's
            // argument and the source of the DeviceHash observed after Build.
            _productInstance = CreateProductInstance(_rootRegistryDataContainer);
            // The builder chain registers basic services, known value providers, the root
            // container and each value above under a string key, then adds the feature modules,
            // then two inline modules of diagnostics callbacks, then modules made from this
            // class's Register methods; Build returns the registry that every later GetInstance
            // call uses.
            _serviceRegistry =
                    new ServiceRegistryBuilder(_productInstance)
                        .Initialize()
                        .RegisterBasicServices()
                        .RegisterKnownValueProviders()
                        .RegisterRootDataContainer(_rootRegistryDataContainer)
                        .RegisterValueProvider(LanguageCodeIso2Kind, _languageCodeIso2)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(BundleState), _bundleState)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + nameof(ClientState), _clientState)
                        .RegisterValueProvider(IsTrafficDivertedHolder, _isTrafficDiverted)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(ConfigProvider), _configProvider)
                        .RegisterValueProvider(SubscriptionProviderKind, _subscriptionProvider)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(TrafficStatisticsProvider), _trafficStatisticsProvider)
                        .RegisterValueProvider(nameof(VirtualLocation), _virtualLocation)
                        .RegisterValueProvider(GeneralSettingsKind, _generalSettings)
                        .RegisterValueProvider(NetworkSettingsKind, _networkSettings)
                        .RegisterValueProvider(nameof(WasConnected), _wasConnected)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(QuickLocations), _quickLocations)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(WasSurveyMonkeyCompleted), _wasSurveyMonkeyCompleted)
                        .RegisterValueProvider(TimeZoneKind, _timeZone)
                        .RegisterValueProvider(nameof(ManagementChannelImpl) + "." + nameof(IsPaidOnly), _isPaidOnly)
                        .AddToRegistry(new Foundation.Vpn.VpnModule())
                        .AddToRegistry(new Foundation.Vpn.BandwidthLimit.BandwidthLimitModule())
                        .AddToRegistry(new DataPathModule())
                        .AddToRegistry(new NotificationChannelModule())
                        .AddToRegistry(new Calnoren.Service.Backend.BackendModule())
                        .AddToRegistry(new UpdateModule())
                        .AddToRegistry(new Support.SupportModule())
                        .AddToRegistry(new PremiumModule())
                        .AddToRegistry(new UpsellModule())
                        .AddToRegistry(new NativeCrashReportModule())
                        .AddToRegistry(new Foundation.Analytics.AnalyticsModule(true))
                        .AddToRegistry(new TelemetryModule())
                        .AddToRegistry(ServiceModule.Create(registrar =>
                        {
                            // Registers the cancel path for DiagnosticsResult callbacks with no
                            // request binding; Diagnostics.Cancellation.Cancel is what runs when
                            // such a call is cancelled.
                            registrar.RegisterCancelCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.Cancellation>(
                                    withRequest: null,
                                    onCancellation:
                                    Diagnostics.Cancellation.Cancel);

                            // Each callback is bound to the name of a DispatcherKind member, for
                            // example "GetRecentDiagnostics", so renaming that enum member changes
                            // the dispatched name.
                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.GetRecentDiagnostics),
                                    Diagnostics.GetRecentDiagnostics);

                            // The only callback in this module that takes Diagnostics.Request; the
                            // others take EmptyRequest.
                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.Request>(
                                    nameof(DispatcherKind.MeasureNetworkQuality),
                                    Diagnostics.MeasureNetworkQuality);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.SuggestBetterLocation),
                                    Diagnostics.SuggestBetterLocation);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.TestVpnConnection),
                                    Diagnostics.TestVpnConnection);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.TestDeviceNetwork),
                                    Diagnostics.TestDeviceNetwork);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.CheckCouldConnectToService),
                                    Diagnostics.CheckCouldConnectToService);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.CheckWhetherConnectionOptimal),
                                    Diagnostics.CheckWhetherConnectionOptimal);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.CheckDeviceConfiguration),
                                    Diagnostics.CheckDeviceConfiguration);

                            registrar.RegisterCallback<
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.DiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.CheckNativeCrash),
                                    Diagnostics.CheckNativeCrash);
                        }))
                        .AddToRegistry(ServiceModule.Create(registrar =>
                        {
                            // The second inline module has its own cancel registration, keyed on
                            // VpnConnectingDiagnosticsResult rather than DiagnosticsResult.
                            registrar.RegisterCancelCallback<
                                    Diagnostics.VpnConnectingDiagnosticsResult,
                                    Diagnostics.VpnConnectingDiagnosticsResult,
                                    Diagnostics.Cancellation>(
                                    withRequest: null,
                                    onCancellation:
                                    Diagnostics.Cancellation.Cancel);

                            registrar.RegisterCallback<
                                    Diagnostics.VpnConnectingDiagnosticsResult,
                                    Diagnostics.VpnConnectingDiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.TestVpnConnecting),
                                    Diagnostics.TestVpnConnecting);

                            // Uses VpnConnectedDiagnosticsResult, a result type that has no cancel
                            // registration in this module.
                            registrar.RegisterCallback<
                                    Diagnostics.VpnConnectedDiagnosticsResult,
                                    Diagnostics.VpnConnectedDiagnosticsResult,
                                    Diagnostics.EmptyRequest>(
                                    nameof(DispatcherKind.TestVpnConnected),
                                    Diagnostics.TestVpnConnected);
                        }))
                        .AddToRegistry(ServiceModule.Create(RegisterDiagnostics))
                        .AddToRegistry(ServiceModule.Create(RegisterDiagnosticsModule))
                        .AddToRegistry(ServiceModule.Create(RegisterFirstRunAndGracefulChecker))
                        .AddToRegistry(ServiceModule.Create(RegisterConfigurationManager))
                        .AddToRegistry(ServiceModule.Create(RegisterServiceStateAggregator))
                        .AddToRegistry(ServiceModule.Create(RegisterVpnConnectionConfigurator))
                        .AddToRegistry(ServiceModule.Create(RegisterProviderDecorators))
                        .AddToRegistry(ServiceModule.Create(RegisterUpdateNotificator))
                        .AddToRegistry(ServiceModule.Create(RegisterSdConfigAndExtProcConfiguration))
                        .AddToRegistry(ServiceModule.Create(RegisterConnectionAnalyticsParameters))
                        .AddToRegistry(ServiceModule.Create(RegisterLoggerConfiguration))
                        .Build();
            // From here on, collaborators are taken from the built registry, so none of these
            // lines can move above Build.
            _diagnostics =
                    _serviceRegistry.GetInstance<Diagnostics>();
            // The out value from the observation call is discarded; HandleDeviceHashChanged is the
            // only thing kept from it.
            _productInstance.DeviceHash.TryObserveValueChanged(
                    HandleDeviceHashChanged, out _);
            _configurationManager =
                    _serviceRegistry.GetInstance<IConfigurationManager>();
            _vpnConnectionService =
                    InitializeConnectionService(_serviceRegistry);
            _serviceDiscoverer =
                    _serviceRegistry.GetInstance<IServiceDiscoverer>();
            // Not resolved from the registry but constructed directly around the discoverer
            // resolved just above.
            _locationsProvider = new LocationsProvider(_serviceDiscoverer);
            _networkChangeManager =
                    _serviceRegistry.GetInstance<INetworkChangeManager>();
            // Network changes, traffic counter changes, virtual location changes and
            // traffic-diverted changes are all routed to this class's handlers from here on.
            _networkChangeManager.NetworkChanged +=
                    HandleNetworkChanged;
            _vpnSessionStatistic =
                    _serviceRegistry.GetInstance<IVpnSessionStatistic>();
            _vpnSessionStatistic.CountersChanged +=
                    HandleTrafficCountersChanged;
            _virtualLocation.ValueChanged +=
                    HandleVirtualLocationChanged;
            _serviceRegistry.GetInstance<INetworkStateAwareness>().IsTrafficDivertedChanged +=
                    HandleIsTrafficDivertedChanged;
            // The notification channel is set up from the registry before user settings exist; the
            // user settings manager is constructed directly, not resolved.
            InitializeNotificationChannel(_serviceRegistry);
            _userSettingsManager =
                    new Calnoren.Service.Configuration.UserSettingsManager();
            // Captured before the authentication service is wrapped below, which needs these
            // settings.
            _userSettings = _userSettingsManager.Current;
            _serviceStateAggregator =
                    _serviceRegistry.GetInstance<IServiceStateAggregatorInternal>();
            _serviceRegistry.GetInstance<ILoggerConfiguration>();
            // Subscribed after the registry is built, so changes made during construction of the
            // modules are not delivered to this handler.
            _gdprPolicyAcceptedHolder.ValueChanged += HandleGdprPolicyAcceptedChanged;

            // handle changes to reduce callback count
            Valuable.CreateProxy(_subscriptionProvider, SubscriptionStatus.EnablementsComparer)
                    .ValueChanged
                    += HandleSubscriptionChanged;

            // The backend factory wraps the registry, and its tracker is initialized before the
            // installer-events task starts and before TrackAppStartEvent runs.
            _backendFactory = new BackendFactory(_serviceRegistry);
            _backendFactory.InitializeTracker();

            // Started on the thread pool and not awaited, so the constructor continues while
            // installer events are tracked.
            Task.Run(async () => await TrackInstallerEventsAsync());

            _metaEventTracker =
                    _serviceRegistry.GetInstance<IMetaEventTracker>();
            _gracefulChecker =
                    _serviceRegistry.GetInstance<IGracefulChecker>();
            _firstRunService =
                _serviceRegistry.GetInstance<IFirstRunService>();
            _accountFacade = new AccountFacade(_firstRunService);
            TrackAppStartEvent();

            _globalPropertiesEventBuilder =
                    _serviceRegistry
                            .GetInstance<Foundation.Common.Tracking.Distribution
                                    .Events.GlobalPropertiesEventBuilder>();

            _authenticationService = _serviceRegistry.GetInstance<
                    Service.Backend.Authentication.IAuthenticationService>();
            // The resolved service is replaced by a wrapper that also receives the user settings;
            // every later use of _authenticationService, including the subscription query below,
            // goes through the wrapper.
            _authenticationService = new CredentialKeepingAuthenticationService(_authenticationService, _userSettings);

            _purchaseFacade = _backendFactory.CreatePurchaseFacade();

            _bandwidthSettingsProvider =
                    _serviceRegistry.GetInstance<IBandwidthInfoConfigurationProvider>();

            _bandwidthService =
                    InitializeBandwidthService(_serviceRegistry);
            _bandwidthService.TrafficStatisticsChanged += KeepUsersTrafficStatistics;

            _ipAddressService = _serviceRegistry.GetInstance<IIPAddressService>();

            // Auto-login is attempted with the per-class container before the subscription check,
            // after the wrapped authentication service exists.
            TryPerformAutoLogin(_registryDataContainer);

            // Only when the stored subscription status reports that its data contract needs
            // updating is a query issued; IgnoreFault is chained on it and the constructor does
            // not wait for it.
            if (_subscriptionProvider.Value.ShouldUpdateDataContract)
            {
                _authenticationService
                        .QuerySubscription(true)
                        .IgnoreFault();
            }

            // The same security manager is read through two interfaces: its user settings go to
            // the settings manager and its service states go to the aggregator.
            var securityManager = _serviceRegistry.GetInstance<NetworkSecurityManager>();

            foreach (var setting in ((IUserSettingsProvider)securityManager).Query())
            {
                _userSettingsManager.RegisterSetting(setting);
            }

            foreach (var serviceState in ((IServiceStatesProvider)securityManager).Query())
            {
                _serviceStateAggregator.RegisterState(serviceState);
            }

            // A state computed on demand by CheckPrimaryInterfaceValid, registered with the
            // aggregator under IsPrimaryInterfaceValid alongside the security manager's states.
            var isPrimaryInterfaceValid = ValueProvider.Create<object, bool>(
                    CheckPrimaryInterfaceValid);
            _serviceStateAggregator.RegisterState(
                    new ServiceState(
                            ServiceStateKey.IsPrimaryInterfaceValid,
                            isPrimaryInterfaceValid));

            _userStatus = _serviceRegistry.GetInstance<IUserStatus>();

            _upsellRequestsManager = _serviceRegistry.GetInstance<IUpsellRequestsManager>();
            _upsellRequestsManager.UpsellRequested += HandleUpsellRequested;

            // The only use of channelEvents; from here on, client connections reach
            // HandleClientChannelConnected.
            channelEvents.ChannelConnected += HandleClientChannelConnected;

            var vpnSessionEvents =
                _serviceRegistry.GetInstance<IVpnSessionEvents>();

            // Broken connections, failed connection attempts and unexpected deceased sessions each
            // get their own handler.
            vpnSessionEvents.ConnectionBroken += HandleConnectionBroken;
            vpnSessionEvents.FailedToConnect += HandleFailedToConnect;
            vpnSessionEvents.UnexpectedDeceased += HandleUnexpectedDeceased;

            // The help, ticket and review support services are resolved from the registry and kept
            // as fields.
            _helpService = _serviceRegistry.GetInstance<Calnoren.Common.Support.Zendesk.
                IHelpService>();
            _ticketService = _serviceRegistry.GetInstance<Calnoren.Common.Support.Zendesk.
                ITicketService>();
            _reviewService = _serviceRegistry.GetInstance<Calnoren.Common.Support.Review.
                IReviewService>();
            _appConfigService = _serviceRegistry.GetInstance<IAppConfigService>();
            _appConfigService.TrialwareStatusChanged += HandleTrialwareStatusChanged;

            // Language and general settings changes are handled from this point; _languageCodeIso2
            // is also registered under LanguageCodeIso2Kind for other services.
            _languageCodeIso2.ValueChanged += HandleLanguageCodeIso2Changed;
            _generalSettings.ValueChanged += OnGeneralSettingsChanged;

            _networkDiscoveryManager = _serviceRegistry.GetInstance<INetworkDiscoveryManager>();
            _networkChangePropertiesProvider = _serviceRegistry.GetInstance<INetworkChangePropertiesProvider>();

            _latencyService = _serviceRegistry.GetInstance<ILatencyService>();
            _dnsSettingsManager = _serviceRegistry.GetInstance<Foundation.Vpn.Advanced.IDnsSettingsManager>();
            _certificatePolicyProvider = new Foundation.Vpn.Security.CertificatePolicyProvider();
            // Builds the help content strategy from the registry's ConnectionOptions instance.
            _helpContentLocationQueryStrategy = new HelpContentLocationQueryStrategy(_serviceRegistry.GetInstance<ConnectionOptions>());
            // The broker combines the broadcaster created at the start with the subscription
            // value.
            _eventMessageBroker = new EventMessageBroker(_eventsBroadcaster, _subscriptionProvider);

            // Update, paid upsell setup and native crash monitoring start only after every field
            // above is assigned.
            RunUpdate(_serviceRegistry);

            TrySetupPaidUpsellRequests();

            StartNativeCrashMonitoring(_serviceRegistry);

            // The last step: the graceful checker is marked running only after all services,
            // handlers and startup tasks above are in place.
            _gracefulChecker.IsRunning = true;
        }
    }
}
