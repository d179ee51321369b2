using System;
using System.Collections.Generic;
using Calnoren.Service.Backend.Purchase;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Tracking.Distribution.Events;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.Backend
{
    /// <summary>
    /// Sets up the backend's tracker and hands out the purchase facade.
    /// </summary>
    public sealed class BackendFactory : IDisposable
    {
        private readonly IServiceRegistry _registry;
        private IDisposable _deviceHashSubscription;

        public BackendFactory(IServiceRegistry registry)
        {
            _registry = Guard.NotNull(registry, nameof(registry));
        }

        /// <summary>
        /// Every tracked event carries the product's version and channel and the device hash, which is followed
        /// when it changes.
        /// </summary>
        public void InitializeTracker()
        {
            var product = _registry.GetInstance<IProductInstance>();
            var globalProperties = _registry.GetInstance<GlobalPropertiesEventBuilder>();
            globalProperties.AddGlobalProperties(new Dictionary<string, object>
            {
                ["version"] = product.Version?.ToString(),
                ["channel"] = product.Channel?.Value,
                ["device_hash"] = product.DeviceHash.Value
            });
            product.DeviceHash.TryObserveValueChanged(
                (sender, args) => globalProperties.AddGlobalProperties(new Dictionary<string, object> { ["device_hash"] = args.Value }),
                out _deviceHashSubscription);
        }

        public PurchaseFacade CreatePurchaseFacade() => _registry.GetInstance<PurchaseFacade>();

        public void Dispose()
        {
            _deviceHashSubscription?.Dispose();
        }
    }
}
