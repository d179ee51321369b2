/*
 * A single service instance handles every management call, and calls may run at the same time, as
 * the ServiceBehavior settings require. Bandwidth service events pass through it to the connected
 * UI clients via the event broadcaster. It also feeds analytics: events from clients are enriched
 * with the account number, leftover installer events are replayed from a temporary file, and a
 * start-up event is built from registry and runtime data. When delivery to a client fails because
 * its channel is gone, that client is removed from the broadcaster and treated as disconnected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Runtime;
using Foundation.Common.Serialization;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Distribution.Events;
using Foundation.NativeCrashReport;
using Foundation.Premium;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Rpc.PreProcessing;
using Calnoren.Common.Support;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Backend;
using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.BandwidthLimit;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Diagnostics;
using Calnoren.Service.Management;
using Calnoren.Service.Tracking;
using NLog;

namespace Calnoren.Service.Application
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    [ErrorHandlerBehavior]
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        private readonly IBandwidthInfoConfigurationProvider _bandwidthSettingsProvider;
        private readonly IBandwidthService _bandwidthService;
        private readonly GlobalPropertiesEventBuilder _globalPropertiesEventBuilder;
        private readonly IEventTracker _eventTracker;
        private readonly IMetaEventTracker _metaEventTracker;
        private readonly IServiceDiagnostics _diagnostics;
        private readonly IDictionary<string, Type> _typeCache;
        private readonly Valuable<GeneralSettingsData> _generalSettings;
        private readonly Valuable<NetworkSettingsData> _networkSettings;
        private readonly IConfigurationManager _configurationManager;
        private readonly UserSettingsManager _userSettingsManager;
        private readonly IReviewService _reviewService;
        private readonly IHelpService _helpService;
        private readonly ITicketService _ticketService;
        private readonly IServiceDiscoverer _serviceDiscoverer;
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        static readonly TimeSpan NetworkAvailabilityTimeout = TimeSpan.FromSeconds(10);
        private readonly ManagementEventAsyncBroadcaster _eventsBroadcaster;
        private readonly RegistryDataContainer _rootRegistryDataContainer;
        private readonly RegistryDataContainer _registryDataContainer;
        private readonly IServiceRegistry _serviceRegistry;
        private readonly IServiceStateAggregatorInternal _serviceStateAggregator;
        private readonly PurchaseFacade _purchaseFacade;
        private readonly IUpsellRequestsManager _upsellRequestsManager;
        private readonly Valuable<Bool> _gdprPolicyAcceptedHolder;
        private readonly Valuable<string> _languageCodeIso2;
        private readonly Valuable<SubscriptionConfiguration> _configProvider;
        private readonly Valuable<TrafficStatisticsData> _trafficStatisticsProvider;
        private readonly Valuable<SubscriptionStatus> _subscriptionProvider;
        private readonly IValueProvider<string> _timeZone;
        private readonly IValueProvider<Bool> _isPaidOnly;
        private readonly IValueProvider<BundleState> _bundleState;
        private readonly IValueProvider<ClientState> _clientState;
        private readonly IProductInstance
        _productInstance;
        private readonly IIPAddressService _ipAddressService;
        private readonly IAppConfigService _appConfigService;
        private readonly IVpnSessionStatistic _vpnSessionStatistic;
        private readonly INetworkChangePropertiesProvider _networkChangePropertiesProvider;
        private readonly INetworkDiscoveryManager _networkDiscoveryManager;
        private readonly IUserStatus _userStatus;
        private readonly IGracefulChecker _gracefulChecker;
        private readonly Foundation.Common.Threading.AsyncLock
        _servicePowerEventsLock;
        private readonly Foundation.Common.Threading.AsyncLock _uiConnectedLock;
        private readonly BackendFactory _backendFactory;
        private readonly ILatencyService _latencyService;
        private bool _wasConnectedBeforeSuspend;
        private long _disposeCounter;

        /// <summary>
        /// Runs once per process, before the type is first used, and registers data-contract codecs
        /// for the general and network settings types with BitCodec, so any instance can already
        /// rely on them.
        /// </summary>
        static ManagementChannelImpl()
        {
            BitCodec.RegisterCodec(DataContractCodec.Create<GeneralSettingsData>());
            BitCodec.RegisterCodec(DataContractCodec.Create<NetworkSettingsData>());
        }

        /// <summary>
        /// Looks up the current account first, because the bandwidth service is queried by account
        /// number; any exception from either step reaches the caller.
        /// </summary>
        public async Task<BandwidthStatus> QueryBandwidthFor24Hours()
        {
            var account = await GetUserAccountAsync().ConfigureAwait(false);
            return await _bandwidthService.GetBandwidthStatusFor24Hours(account.AccountNumber).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the bandwidth service from the registry and subscribes four handlers that
        /// forward its events to _eventsBroadcaster, so the broadcaster field must be assigned
        /// before the service can raise events; the returned instance is the one the handlers are
        /// attached to.
        /// </summary>
        IBandwidthService InitializeBandwidthService(IServiceRegistry serviceRegistry)
        {
            var service = serviceRegistry.GetInstance<IBandwidthService>();
            service.BandwidthEvent += HandleBandwidthEvent;
            service.BandwidthStatusChanged += HandleBandwidthStatusChanged;
            service.TrafficStatisticsChanged += HandleTrafficStatisticsChanged;
            service.SpeedChanged += HandleSpeedChanged;
            return service;
        }

        /// <summary>
        /// Each of these four handlers only unwraps ValueEventArgs and passes the value to the
        /// matching broadcaster method, so UI clients get the same payload the bandwidth service
        /// raised.
        /// </summary>
        void HandleBandwidthEvent(object sender, ValueEventArgs<BandwidthEvent> args)
        {
            _eventsBroadcaster.OnBandwidthEvent(args.Value);
        }

        void HandleBandwidthStatusChanged(object sender, ValueEventArgs<BandwidthStatus> args)
        {
            _eventsBroadcaster.OnBandwidthStatusChanged(args.Value);
        }

        void HandleTrafficStatisticsChanged(object sender, ValueEventArgs<UserTrafficStatistics[]> args)
        {
            _eventsBroadcaster.OnTrafficStatisticsChanged(args.Value);
        }

        void HandleSpeedChanged(object sender, ValueEventArgs<double> args)
        {
            _eventsBroadcaster.OnSpeedChanged(args.Value);
        }

        readonly IFirstRunService _firstRunService;
        private readonly IAuthenticationService _authenticationService;
        int _isSigningIn;
        int _isSigningOut;

        /// <summary>
        /// Parses the JSON body into a property map and, when an account exists, stores its number
        /// under "accountNumber" before tracking; every exception, from parsing, account lookup or
        /// tracking, is swallowed, so the caller never sees a failure.
        /// </summary>
        public async Task TrackEvent(string eventName, string eventBody)
        {
            try
            {
                var properties = ObjectFormatter.FromJson<Dictionary<string, object>>(eventBody);
                var account = await GetUserAccountAsync().ConfigureAwait(false);

                if (account != UserAccount.Null)
                {
                    long accountNumberValue;
                    // TryParse leaves the value at 0 when the account number is not a whole
                    // number, so "12345" is sent as 12345 but "abc" is sent as 0.
                    long.TryParse(account.AccountNumber, out accountNumberValue);
                    properties["accountNumber"] = accountNumberValue;
                }

                TrackEvent(eventName, properties);
            }
            catch { }
        }

        /// <summary>
        /// An AccountSigned event is never sent on its own; its properties are handed to the global
        /// properties builder instead, and every other event name goes straight to the event
        /// tracker.
        /// </summary>
        private void TrackEvent(string eventName, IDictionary<string, object> properties)
        {
            if (string.Equals(eventName, EventNames.AccountSigned, StringComparison.Ordinal))
            {
                _globalPropertiesEventBuilder.AddGlobalProperties(properties);
                return;
            }

            _eventTracker.Track(eventName, properties);
        }

        static readonly TimeSpan UiClientConnectTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Handles one JSON line from the installer file: a line with no event name, or one that is
        /// empty or not a string, is logged and dropped without throwing, while a parse error
        /// propagates so the caller can keep the line.
        /// </summary>
        private void TrackInstallerEvent(string jsonString)
        {
            var eventData = ObjectFormatter.FromJson<Dictionary<string, object>>(jsonString);
            object nameObj;
            if (!eventData.TryGetValue(MessageTitles.EventName, out nameObj))
            {
                Logger.Warn("Missing event name: {0}", jsonString);
                return;
            }
            var name = nameObj as string;
            if (string.IsNullOrEmpty(name))
            {
                Logger.Warn("Invalid event name: {0}", jsonString);
                return;
            }
            object propertiesObj;
            Dictionary<string, object> properties = null;
            if (eventData.TryGetValue(MessageTitles.TrackingProperties, out propertiesObj))
            {
                // A properties value that is present but not a string-keyed dictionary becomes
                // null here, so the event is still tracked, just without properties.
                properties = propertiesObj as Dictionary<string, object>;
            }
            if (properties != null)
            {
                _eventTracker.Track(name, properties);
            }
            else
            {
                _eventTracker.Track(name);
            }
            Logger.Trace("Installer event: {0}", jsonString);
        }

        /// <summary>
        /// Replays the installer events saved as one JSON object per line in installer.json under
        /// the product temp path, then rewrites the file so that it holds only the lines that
        /// threw; if none threw, the file is deleted.
        /// </summary>
        async Task TrackInstallerEventsAsync()
        {
            var path = Path.Combine(_productInstance.Config.TempPath, "installer.json");
            if (!File.Exists(path))
            {
                return;
            }

            var failedLines = new List<string>();
            var lines = File.ReadAllLines(path);
            foreach (var line in lines)
            {
                try
                {
                    TrackInstallerEvent(line);
                    // Spaces the tracked events 10 ms apart; when TrackInstallerEvent throws, the
                    // delay for that line is skipped.
                    await Task.Delay(10);
                }
                catch
                {
                    failedLines.Add(line);
                }
            }
            // With three lines where only the second throws, the file is rewritten holding just
            // that second line, so it is tried again on the next run, while lines dropped for a
            // bad name are not kept.
            if (failedLines.Count > 0)
            {
                File.WriteAllLines(path, failedLines);
            }
            else
            {
                File.Delete(path);
            }
        }

        void TrackAppStartEvent()
        {
            // Builds the start-up meta event; note that First is 0 on a first install and 1
            // otherwise, while Graceful is 1 when the graceful check passes.
            var evt = DataContract.Create<IAppStartEvent>();
            evt.Reason = "clean";
            evt.First = FirstRunService.IsFirstInstall ? 0 : 1;
            evt.Graceful = _gracefulChecker.IsGraceful ? 1 : 0;
            // A failed registry read is logged and reported, but the event is still sent, just
            // without an installation time.
            try
            {
                long time;
                if (_rootRegistryDataContainer.TryRead(AppRegistryKeys.InstallationTime, out time))
                {
                    // A stored value greater than the current Unix time in seconds is kept as is,
                    // while a smaller one is multiplied by 1000, so 100 becomes 100000.
                    evt.InstallationTime = time > Chrono.ToUnixTimeSeconds(DateTime.UtcNow) ? time : time * 1000;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TrackAppStartEvent");
                ExceptionPolicy.ReportException(ex);
            }
            // Environment.TickCount is the number of milliseconds since the system started, held
            // in an int, so after about 24.9 days of uptime it wraps to a negative value.
            evt.Uptime = Environment.TickCount;
            evt.InternetExplorerVersion = BrowserVersion.InternetExplorer.ToString();
            evt.FrameworkVersion = GetFrameworkVersion();
            _metaEventTracker.Track(evt);
        }

        /// <summary>
        /// Reads the product version of the file that holds the assembly defining System.Object;
        /// any failure, such as an empty location, gives an empty string instead of an exception.
        /// </summary>
        private static string GetFrameworkVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(typeof(object).Assembly.Location).ProductVersion;
            }
            catch { }
            return string.Empty;
        }

        private readonly IVpnConnectionService _vpnConnectionService;
        private readonly INetworkChangeManager _networkChangeManager;
        private readonly Valuable<Bool> _isTrafficDiverted;
        private readonly Valuable<Bool> _wasConnected;
        private readonly Valuable<string> _quickLocations;
        private readonly Valuable<Bool> _wasSurveyMonkeyCompleted;
        private readonly Valuable<string> _virtualLocation;
        private string _preselectedVirtualLocation;

        /// <summary>
        /// Subscribes to delivery failures so that a UI client whose channel has died is pruned
        /// rather than failing on every broadcast.
        /// </summary>
        void InitializeDispatcherExceptionHandling(ManagementEventAsyncBroadcaster eventsBroadcaster)
        {
            eventsBroadcaster.DispatchException += HandleDispatchException;
        }

        /// <summary>
        /// Called by the broadcaster when sending to one target fails; args.Source is that target,
        /// and a null exception means there is nothing to do.
        /// </summary>
        void HandleDispatchException(object sender, DispatchExceptionEventArgs args)
        {
            var e = args.Exception;
            if (e != null)
            {
                // A channel that is gone (aborted, terminated; under Mono, disposed) means that interface client has gone. Its
                // target is dropped so later broadcasts stop failing on it, and the client counts as disconnected. Other dispatch errors
                // are only logged and the target stays.
                if (e is CommunicationException || e is ObjectDisposedException)
                {
                    _eventsBroadcaster.RemoveTarget(args.Source);
                    OnClientDisconnected();
                    return;
                }
                // The message stays as it is in the log so existing log searches still match it;
                // for other errors the target stays registered and will be tried again on the next
                // broadcast.
                Logger.Error(e, "跨进程广播事件异常");
            }
        }
    }
}
