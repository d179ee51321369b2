using System;

namespace Foundation.Vpn.Sdk.IoC
{
    /// <summary>
    /// Asks the registry for the value provider registered under <see cref="Key"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class KeyAttribute : Attribute
    {
        public KeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// Asks the registry for the data container named <see cref="Name"/>, opened from the root data container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ContainerAttribute : Attribute
    {
        public ContainerAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks a property setter that the registry calls with a registered service after construction.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExternallyAttribute : Attribute
    {
    }
}
