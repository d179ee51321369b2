/*
 * Keeps a wrapped block-filter properties provider in step with two outside sources: the
 * network-layer configuration's block-filter flag and a keyed "WasConnected" value provider. The
 * constructor copies both current values into the wrapped provider and then subscribes, so each
 * later change is written through to it. IsEnabled and WasConnected read and write the wrapped
 * provider directly. Values set by callers and values pushed by events therefore share one store,
 * and the most recent write wins. Dispose detaches both subscriptions.
 */
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.Security;
using Calnoren.Service.DataPath;
using System;
using System.Runtime.CompilerServices;

#nullable enable

namespace Srv.Infrastructure
{
    internal sealed class BlockFilterPropertiesProviderDecorator : IBlockFilterPropertiesProvider, IDisposable
    {
        private readonly IDisposable _blockFilterSubscription;
        private readonly IDisposable? _wasConnectedSubscription;
        private readonly IBlockFilterPropertiesProvider _nextProvider;
        
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BlockFilterPropertiesProviderDecorator(
            IBlockFilterPropertiesProvider nextProvider, 
            NetworkLayerConfiguration configuration, 
            [Key("WasConnected")] IValueProvider<Bool> wasConnectedProvider)
        {
            _nextProvider = nextProvider ?? throw new ArgumentException("WDPEAMMLGNJALLFC");
            if (wasConnectedProvider == null) throw new ArgumentNullException(nameof(wasConnectedProvider));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            // The current values are copied in before subscribing, so the wrapped provider holds
            // correct values even if no change event ever fires.
            NextProvider.IsEnabled = configuration.BlockFilter;
            NextProvider.WasConnected = wasConnectedProvider.Value;
            configuration.BlockFilterChanged += OnBlockFilterChanged;
            // The lambda captures the configuration, so Dispose can detach the handler without a
            // separate field for the configuration.
            _blockFilterSubscription = Disposable.Create(() => configuration.BlockFilterChanged -= OnBlockFilterChanged);
            // The out subscription may be null when the value cannot be observed, which is why the
            // field is nullable and Dispose uses a null-conditional call.
            wasConnectedProvider.TryObserveValueChanged(OnWasConnectedChanged, out _wasConnectedSubscription);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnBlockFilterChanged(object? sender, ValueEventArgs<bool> e) => NextProvider.IsEnabled = e.Value;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWasConnectedChanged(object? sender, ValueEventArgs<Bool> e) => NextProvider.WasConnected = e.Value;
        
        private IBlockFilterPropertiesProvider NextProvider
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _nextProvider;
        }
        
        public bool IsEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => NextProvider.IsEnabled;
            [MethodImpl(MethodImplOptions.NoInlining)] set => NextProvider.IsEnabled = value;
        }
        
        public bool WasConnected
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => NextProvider.WasConnected;
            [MethodImpl(MethodImplOptions.NoInlining)] set => NextProvider.WasConnected = value;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            _blockFilterSubscription.Dispose();
            _wasConnectedSubscription?.Dispose();
        }
    }
}
