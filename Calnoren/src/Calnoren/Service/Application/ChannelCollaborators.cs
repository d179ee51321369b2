using System;
using System.Linq;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Management;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Common;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// A connect request: the location to connect to, why, and with which settings.
    /// </summary>
    internal sealed class ConnectionParameters
    {
        public ConnectionParameters(UserCredentials userSettings)
        {
            UserSettings = userSettings;
        }

        public UserCredentials UserSettings { get; }

        public string ConnectionName { get; set; }

        public NetworkSettingsData NetworkSettingsData { get; set; }

        public string Reason { get; set; }

        public VpnTransport Transport { get; set; }
    }

    /// <summary>
    /// Finds the virtual location a connection name stands for among those service discovery offers.
    /// </summary>
    internal sealed class LocationsProvider
    {
        private readonly IServiceDiscoverer _discoverer;

        public LocationsProvider(IServiceDiscoverer discoverer)
        {
            _discoverer = Guard.NotNull(discoverer, nameof(discoverer));
        }

        /// <summary>
        /// Null for an unknown location; the default location is always known.
        /// </summary>
        public VpnLocation FindNetworkForLocation(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }

            if (string.Equals(location, VpnLocation.Default.Code, StringComparison.OrdinalIgnoreCase))
            {
                return VpnLocation.Default;
            }

            return _discoverer.QueryVirtualLocations().GetAwaiter().GetResult()
                .FirstOrDefault(l => string.Equals(l.Code, location, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The account's state as the channel reports it.
    /// </summary>
    internal sealed class AccountFacade
    {
        private readonly IFirstRunService _firstRunService;

        public AccountFacade(IFirstRunService firstRunService)
        {
            _firstRunService = Guard.NotNull(firstRunService, nameof(firstRunService));
        }

        public Task<FirstRunState> QueryFirstRunState() => _firstRunService.GetFirstRunState();
    }

    /// <summary>
    /// The help centre's address on the backend.
    /// </summary>
    internal sealed class HelpContentLocationQueryStrategy
    {
        private readonly ConnectionOptions _options;

        public HelpContentLocationQueryStrategy(ConnectionOptions options)
        {
            _options = Guard.NotNull(options, nameof(options));
        }

        public Task<string> Query() => Task.FromResult(new Uri(_options.Address, "SupportApi/").AbsoluteUri);
    }

    /// <summary>
    /// The versions of the clients' callback contract.
    /// </summary>
    internal enum ControlManagerChannel
    {
        Callback2,
        Callback3
    }

    /// <summary>
    /// The events published by name to the clients.
    /// </summary>
    internal enum ManagementCallback
    {
        SubscriptionStatusChanged
    }

    /// <summary>
    /// Publishes named events to the subscribed clients; only the current callback contract
    /// (<see cref="ControlManagerChannel.Callback3"/>, <see cref="IManagementEvents"/>) has clients here.
    /// </summary>
    internal sealed class EventMessageBroker
    {
        private readonly ManagementEventAsyncBroadcaster _broadcaster;
        private readonly IValueProvider<SubscriptionStatus> _subscription;

        public EventMessageBroker(ManagementEventAsyncBroadcaster broadcaster, IValueProvider<SubscriptionStatus> subscription)
        {
            _broadcaster = Guard.NotNull(broadcaster, nameof(broadcaster));
            _subscription = Guard.NotNull(subscription, nameof(subscription));
        }

        public bool IsChannelWritable(ControlManagerChannel channel)
            => channel == ControlManagerChannel.Callback3 && !_broadcaster.IsTargetCollectionEmpty();

        public void Publish(ControlManagerChannel channel, string eventName)
        {
            if (eventName != nameof(ManagementCallback.SubscriptionStatusChanged))
            {
                throw new ArgumentOutOfRangeException(nameof(eventName), eventName, "Unknown event.");
            }

            _broadcaster.OnSubscriptionChanged(_subscription.Value);
        }
    }

    /// <summary>
    /// Keeps the credentials of the last successful sign-in, which reconnects use; a sign-out forgets them.
    /// </summary>
    internal sealed class CredentialKeepingAuthenticationService : IAuthenticationService
    {
        private readonly IAuthenticationService _inner;
        private readonly UserCredentials _credentials;

        public CredentialKeepingAuthenticationService(IAuthenticationService inner, UserCredentials credentials)
        {
            _inner = Guard.NotNull(inner, nameof(inner));
            _credentials = Guard.NotNull(credentials, nameof(credentials));
        }

        public async Task<SubscriptionStatus> SignIn(string login, string password)
        {
            var status = await _inner.SignIn(login, password).ConfigureAwait(false);
            _credentials.Login = login;
            _credentials.Password = password;
            return status;
        }

        public async Task<SubscriptionStatus> SignOut()
        {
            var status = await _inner.SignOut().ConfigureAwait(false);
            _credentials.Login = null;
            _credentials.Password = null;
            return status;
        }

        public Task<SubscriptionStatus> QuerySubscription(bool invalidate) => _inner.QuerySubscription(invalidate);
    }
}
