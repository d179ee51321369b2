using System;
using System.Net.NetworkInformation;
using Foundation.Annotations;
using NLog;

namespace Foundation.Vpn.Networking
{
    /// <summary>
    /// Reports changes of this machine's network connections.
    /// </summary>
    public interface INetworkChangeManager
    {
        event EventHandler NetworkChanged;
    }

    /// <summary>
    /// Reports address changes of the network interfaces while reporting is switched on.
    /// </summary>
    public sealed class NetworkChangeManager : INetworkChangeManager, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly INetworkChangePropertiesProvider _properties;

        public NetworkChangeManager(INetworkChangePropertiesProvider properties)
        {
            _properties = Check.NotNull(properties, nameof(properties));
            // This subscribes to a static event, which keeps this instance alive and receiving
            // changes until Dispose unsubscribes.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        public event EventHandler NetworkChanged;

        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        /// <summary>
        /// The platform raises this on a thread it chooses. While reporting is switched off, a
        /// change is dropped, not held back.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // IsEnabled is read at every change, so switching it applies from the next change on.
            if (!_properties.IsEnabled)
            {
                return;
            }
            Log.Debug("Network changed.");
            NetworkChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
