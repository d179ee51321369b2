using System;
using Foundation.Common.Data;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// The identity of the running product.
    /// </summary>
    public interface IProductInstance
    {
        string DisplayName { get; }

        Version Version { get; }

        IValueProvider<string> DeviceHash { get; }

        IValueProvider<string> Channel { get; }

        IProductConfig Config { get; }
    }

    /// <summary>
    /// The running product's folders.
    /// </summary>
    public interface IProductConfig
    {
        string TempPath { get; }
    }
}
