using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Premium;
using Foundation.Update;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Xunit;

namespace Calnoren.Tests.Foundation
{
    public sealed class RegistryTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own registry key and
        /// never sees another test's data.
        /// </summary>
        private readonly string _path = @"Calnoren.Tests\" + Guid.NewGuid().ToString("N");

        [Fact]
        public void UpdateAttemptsPersistInSecureStoreAcrossContainers()
        {
            var attempt = new UpdateAttempt { AttemptNo = 3, LastError = UpdateError.NoUpdateFile, UpdateVersion = new Version(2, 1, 0) };
            // Saved through one container and read through a second one over the same path, so the
            // data must come from the registry and not from the first container's memory.
            new JsonEnumerableStorage<UpdateAttempt>(new RegistryDataContainer(_path), "Attempts").Save(new[] { attempt });

            var other = new RegistryDataContainer(_path);
            var loaded = new JsonEnumerableStorage<UpdateAttempt>(other, "Attempts").Load().Single();

            Assert.Equal(3, loaded.AttemptNo);
            Assert.Equal(UpdateError.NoUpdateFile, loaded.LastError);
            Assert.Equal(new Version(2, 1, 0), loaded.UpdateVersion);
            // The entry must also be readable in the secure form, not just through the storage.
            Assert.True(other.TryReadSecure("Attempts", out _));
        }

        [Fact]
        public void UpdateModuleRegisteredThroughBuilderAnswersConfigurator()
        {
            var root = new RegistryDataContainer(_path);
            using (var registry = new ServiceRegistryBuilder(new UpdaterTests.Product(System.IO.Path.GetTempPath()))
                .Initialize()
                .RegisterBasicServices()
                .RegisterKnownValueProviders()
                .RegisterRootDataContainer(root)
                .AddToRegistry(new UpdateModule())
                .AddToRegistry(ServiceModule.Create(registrar =>
                {
                    registrar.RegisterSingleton<IUpdateInfoDiscoverer, NoUpdates>();
                    registrar.RegisterSingleton<IUpdateNotificator, UpdaterTests.Notificator>();
                    registrar.RegisterSingleton<IUserStatus, UpdaterTests.UserStatus>();
                }))
                .Build())
            {
                var configurator = registry.GetInstance<IUpdateConfigurator>();

                Assert.IsType<UpdateConfigurator>(configurator);
                // The registry that Build returns must be the one ServiceRegistry.Instance serves,
                // and the configurator must be a single shared instance.
                Assert.Same(configurator, ServiceRegistry.Instance.GetInstance<IUpdateConfigurator>());
            }
        }

        private sealed class NoUpdates : IUpdateInfoDiscoverer
        {
            /// <summary>
            /// Null stands for no update on offer.
            /// </summary>
            public Task<UpdateInfo> QueryUpdateInfo(CancellationToken cancellationToken) => Task.FromResult<UpdateInfo>(null);
        }
    }
}
