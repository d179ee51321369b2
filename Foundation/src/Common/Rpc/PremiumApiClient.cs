using Foundation.Annotations;
using Foundation.Vpn.Context;
using Foundation.Vpn.Sdk;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// Connection options for the premium backend.
    /// </summary>
    public static class PremiumApiClient
    {
        /// <summary>
        /// Options that identify the device (its hash), not a signed-in session.
        /// </summary>
        public static ConnectionOptions CreateFakePremiumConnectionOptions(PropertyHolder propertyHolder)
        {
            return new ConnectionOptions(Check.NotNull(propertyHolder, nameof(propertyHolder)).Get<IProductInstance>());
        }
    }
}
