using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// Builds the service registry step by step.
    /// </summary>
    public sealed class ServiceRegistryBuilder
    {
        private readonly IProductInstance _product;
        private ServiceRegistry _registry;

        public ServiceRegistryBuilder(IProductInstance product)
        {
            _product = Check.NotNull(product, nameof(product));
        }

        /// <summary>
        /// Starts an empty registry.
        /// </summary>
        public ServiceRegistryBuilder Initialize()
        {
            _registry = new ServiceRegistry();
            return this;
        }

        /// <summary>
        /// Registers the product instance itself.
        /// </summary>
        public ServiceRegistryBuilder RegisterBasicServices()
        {
            _registry.RegisterInstance(typeof(IProductInstance), _product);
            return this;
        }

        /// <summary>
        /// Registers the value providers the builder itself holds: none that a consumer asks for by key,
        /// since the product's device hash is reached through <see cref="IProductInstance"/>.
        /// </summary>
        public ServiceRegistryBuilder RegisterKnownValueProviders()
        {
            return this;
        }

        /// <summary>
        /// Answers IDataContainer with <paramref name="root"/>, and [Container(name)] with its sub-container.
        /// </summary>
        public ServiceRegistryBuilder RegisterRootDataContainer(IDataContainer root)
        {
            _registry.RegisterRootDataContainer(Check.NotNull(root, nameof(root)));
            return this;
        }

        /// <summary>
        /// Answers [Key(<paramref name="key"/>)] with <paramref name="provider"/>.
        /// </summary>
        public ServiceRegistryBuilder RegisterValueProvider<T>(string key, IValueProvider<T> provider)
        {
            _registry.RegisterValueProvider(Check.NotNull(key, nameof(key)), Check.NotNull(provider, nameof(provider)));
            return this;
        }

        public ServiceRegistryBuilder AddToRegistry(IServiceModule module)
        {
            Check.NotNull(module, nameof(module)).Register(_registry);
            return this;
        }

        /// <summary>
        /// Makes the registry current (<see cref="ServiceRegistry.Instance"/>) and initializes its service controls.
        /// </summary>
        public IServiceRegistry Build()
        {
            _registry.Build();
            return _registry;
        }
    }
}
