using Foundation.Vpn.Sdk;

namespace Foundation.Vpn.Context
{
    /// <summary>
    /// The process-wide VPN context.
    /// </summary>
    public sealed class Context
    {
        public static Context Default { get; } = new Context();

        public PropertyHolder PropertyHolder { get; } = new PropertyHolder();
    }

    /// <summary>
    /// Hands out the context's objects: the services of the current registry.
    /// </summary>
    public sealed class PropertyHolder
    {
        public T Get<T>() => ServiceRegistry.Instance.GetInstance<T>();
    }
}
