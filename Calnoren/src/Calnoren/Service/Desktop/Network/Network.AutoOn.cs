/*
 * Wraps another network-change properties provider and forwards every property read and write to
 * it. It also keeps the three auto-on flags in step with the stored network settings. The
 * constructor copies the current AutoOn values into the wrapped provider and then subscribes to
 * settings changes. The change handler writes the new values through the same forwarding setters.
 * The virtual location and was-connected providers are only null-checked. Dispose ends the
 * settings subscription.
 */
using System;
using System.Runtime.CompilerServices;

using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk.IoC;

using Calnoren.Common.Rpc;

using JetBrains.Annotations;

namespace Calnoren.Service.Desktop.Network
{
    internal sealed class NetworkChangePropertiesProvider : INetworkChangePropertiesProvider, IDisposable
    {
        private readonly IDisposable _networkSettingsSubscription;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkChangePropertiesProvider(
            INetworkChangePropertiesProvider nextProvider,
            [Key("VirtualLocation")] IValueProvider<String> virtualLocation,
            [Key("WasConnected")] IValueProvider<Bool> wasConnected,
            [Key("NetworkSettingsData")] IValueProvider<NetworkSettingsData> networkSettings)
        {
            // All properties read and write through this wrapped instance, so this class holds no
            // flag state of its own.
            NextProvider = Guard.NotNull(nextProvider, nameof(nextProvider));
            Guard.NotNull(virtualLocation, nameof(virtualLocation));
            Guard.NotNull(wasConnected, nameof(wasConnected));
            Guard.NotNull(networkSettings, nameof(networkSettings));

            // The stored values are copied before subscribing, so the wrapped provider starts
            // correct even if no change event ever fires.
            NextProvider.TurnOnForOtherNetworks = networkSettings.Value.AutoOn.Other;
            NextProvider.TurnOnForSafeHotspots = networkSettings.Value.AutoOn.SafeWifiHotspots;
            NextProvider.TurnOnForUnsafeHotspots = networkSettings.Value.AutoOn.UnsafeWifiHotspots;

            // The returned subscription is kept only so Dispose can end it. Dispose calls it
            // null-conditionally.
            networkSettings.TryObserveValueChanged(
                OnNetworkSettingsChanged,
                out _networkSettingsSubscription);
        }

        [NotNull]
        private INetworkChangePropertiesProvider NextProvider
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
        }

        /// <inheritdoc />
        public Boolean IsEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => NextProvider.IsEnabled;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => NextProvider.IsEnabled = value;
        }

        /// <inheritdoc />
        public Boolean TurnOnForSafeHotspots
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => NextProvider.TurnOnForSafeHotspots;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => NextProvider.TurnOnForSafeHotspots = value;
        }

        /// <inheritdoc />
        public Boolean TurnOnForUnsafeHotspots
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => NextProvider.TurnOnForUnsafeHotspots;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => NextProvider.TurnOnForUnsafeHotspots = value;
        }

        /// <inheritdoc />
        public Boolean TurnOnForOtherNetworks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => NextProvider.TurnOnForOtherNetworks;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => NextProvider.TurnOnForOtherNetworks = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnNetworkSettingsChanged(Object sender, ValueEventArgs<NetworkSettingsData> e)
        {
            // Uses the same mapping as the constructor: Other goes to other networks,
            // SafeWifiHotspots to safe hotspots, and UnsafeWifiHotspots to unsafe hotspots.
            // IsEnabled is never driven by settings.
            NetworkTrigger autoOn = e.Value.AutoOn;
            TurnOnForOtherNetworks = autoOn.Other;
            TurnOnForSafeHotspots = autoOn.SafeWifiHotspots;
            TurnOnForUnsafeHotspots = autoOn.UnsafeWifiHotspots;
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // After this call, later settings changes no longer reach the wrapped provider.
            _networkSettingsSubscription?.Dispose();
        }
    }
}
