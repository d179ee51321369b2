using System;
using Calnoren.Common.Rpc;
using Calnoren.Service.Desktop.Network;
using Calnoren.Tests.Foundation;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Service;
using Xunit;

namespace Calnoren.Tests.Service
{
    public sealed class HostTests
    {
        /// <summary>
        /// Each xUnit test gets its own instance, so each test gets its own registry key (a Guid in
        /// "N" form, 32 hex digits). Registries built within one test share it, which is how a
        /// later build sees the flag an earlier one left.
        /// </summary>
        private readonly string _path = @"Calnoren.Tests\" + Guid.NewGuid().ToString("N");

        [Fact]
        public void RunEndedWithoutClearingRunningFlagIsNotGraceful()
        {
            // The order matters: a fresh store is graceful, and the first registry is disposed
            // with IsRunning still true, as a crash would leave it.
            using (var first = Build(registrar => registrar.RegisterSingleton<SrvService>()))
            {
                var service = first.GetInstance<SrvService>();
                Assert.True(service.IsGraceful);
                service.IsRunning = true;
            }

            // This build must see the flag left set and report not graceful. Clearing it here is
            // what makes the third build graceful again.
            using (var second = Build(registrar => registrar.RegisterSingleton<SrvService>()))
            {
                var service = second.GetInstance<SrvService>();
                Assert.False(service.IsGraceful);
                service.IsRunning = false;
            }

            using (var third = Build(registrar => registrar.RegisterSingleton<SrvService>()))
            {
                Assert.True(third.GetInstance<SrvService>().IsGraceful);
            }
        }

        [Fact]
        public void NetworkChangeDecoratorFollowsNetworkSettings()
        {
            var settings = Valuable.Create(new NetworkSettingsData());
            settings.Value.AutoOn.SafeWifiHotspots = true;

            using (var registry = Build(registrar =>
                   {
                       registrar.RegisterSingleton<INetworkChangePropertiesProvider, NetworkChangeProperties>();
                       registrar.RegisterSingletonDecorator<INetworkChangePropertiesProvider, NetworkChangePropertiesProvider>();
                   },
                   builder => builder
                       .RegisterValueProvider("VirtualLocation", ValueProvider.Create("de"))
                       .RegisterValueProvider("WasConnected", ValueProvider.Create(Bool.False))
                       .RegisterValueProvider("NetworkSettingsData", settings)))
            {
                var provider = registry.GetInstance<INetworkChangePropertiesProvider>();
                Assert.IsType<NetworkChangePropertiesProvider>(provider);
                Assert.True(provider.TurnOnForSafeHotspots);
                Assert.False(provider.TurnOnForOtherNetworks);

                // This replaces the whole value rather than editing it, so the provider must read
                // the current settings on each call, not a copy taken when it was built.
                settings.Value = new NetworkSettingsData { AutoOn = new NetworkTrigger { Other = true, UnsafeWifiHotspots = true } };

                Assert.True(provider.TurnOnForOtherNetworks);
                Assert.True(provider.TurnOnForUnsafeHotspots);
                Assert.False(provider.TurnOnForSafeHotspots);
            }
        }

        /// <summary>
        /// The values step is optional; when it is null only the basic services and the root
        /// container are registered before the module.
        /// </summary>
        private IServiceRegistry Build(Action<IServiceRegistrar> register, Func<ServiceRegistryBuilder, ServiceRegistryBuilder> values = null)
        {
            var builder = new ServiceRegistryBuilder(new UpdaterTests.Product(System.IO.Path.GetTempPath()))
                .Initialize()
                .RegisterBasicServices()
                .RegisterRootDataContainer(new RegistryDataContainer(_path));
            return (values?.Invoke(builder) ?? builder)
                .AddToRegistry(ServiceModule.Create(register))
                .Build();
        }
    }
}
