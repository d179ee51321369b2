using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Foundation.Vpn.BandwidthLimit
{
    /// <summary>
    /// Registers the bandwidth-limit configuration.
    /// </summary>
    public sealed class BandwidthLimitModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar))
                .RegisterSingleton<IBandwidthInfoConfigurationProvider, BandwidthInfoConfigurationProvider>();
        }
    }

    /// <summary>
    /// The traffic allowance of a bandwidth-limit window.
    /// </summary>
    public interface IBandwidthInfoConfigurationProvider
    {
        /// <summary>
        /// The bytes allowed per window; zero for no limit.
        /// </summary>
        long LimitBytes { get; }
    }

    /// <summary>
    /// Reads the allowance from the "BandwidthLimit" data container ("LimitBytes"); none stored means no limit.
    /// </summary>
    internal sealed class BandwidthInfoConfigurationProvider : IBandwidthInfoConfigurationProvider
    {
        private readonly IDataContainer _container;

        public BandwidthInfoConfigurationProvider([Container("BandwidthLimit")] IDataContainer container)
        {
            _container = Check.NotNull(container, nameof(container));
        }

        public long LimitBytes => _container.TryRead(nameof(LimitBytes), out long limit) && limit > 0 ? limit : 0;
    }
}
