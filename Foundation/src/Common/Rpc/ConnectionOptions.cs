using System;
using System.Configuration;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// Where the backend is (appSettings "BackendAddress" of the program's config file) and the device that calls it.
    /// </summary>
    public sealed class ConnectionOptions
    {
        internal const string DeviceHashHeader = "X-Device-Hash";

        private readonly IValueProvider<string> _deviceHash;

        public ConnectionOptions(IProductInstance product)
        {
            // The hash provider is kept, so DeviceHash reads its current value on each access.
            _deviceHash = Check.NotNull(product, nameof(product)).DeviceHash;
            var address = ConfigurationManager.AppSettings["BackendAddress"];
            if (string.IsNullOrEmpty(address))
            {
                // Raised on construction, that is, when the service is first resolved.
                throw new ConfigurationErrorsException("The appSettings key BackendAddress is not set.");
            }

            Address = new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/");
        }

        public Uri Address { get; }

        public string DeviceHash => _deviceHash.Value;
    }
}
