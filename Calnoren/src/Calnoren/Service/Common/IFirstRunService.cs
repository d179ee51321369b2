using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using NLog;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Tells whether this start is the first after an install or after an update.
    /// </summary>
    public interface IFirstRunService
    {
        bool IsFirstInstall { get; }

        bool IsFirstUpdate { get; }

        Task<FirstRunState> GetFirstRunState();

        /// <summary>
        /// Ends the first run: both flags are false from now on.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Compares the product version with the one the previous start stored: none stored is a first
    /// install, another one a first update.
    /// </summary>
    internal sealed class FirstRunService : IFirstRunService
    {
        private const string VersionKey = "Version";
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private volatile bool _isFirstInstall;
        private volatile bool _isFirstUpdate;

        public FirstRunService(IProductInstance product, [Container("FirstRun")] IDataContainer container)
        {
            Guard.NotNull(product, nameof(product));
            Guard.NotNull(container, nameof(container));
            var version = product.Version.ToString();
            var known = container.TryRead(VersionKey, out string previous);
            _isFirstInstall = !known;
            _isFirstUpdate = known && previous != version;
            if (previous != version)
            {
                container.TryWrite(VersionKey, version);
            }
            Log.Info("Version {0}, previous {1}: first install {2}, first update {3}", version, previous, _isFirstInstall, _isFirstUpdate);
        }

        public bool IsFirstInstall => _isFirstInstall;

        public bool IsFirstUpdate => _isFirstUpdate;

        public Task<FirstRunState> GetFirstRunState()
        {
            return Task.FromResult(_isFirstInstall ? FirstRunState.FirstInstall : _isFirstUpdate ? FirstRunState.FirstUpdate : FirstRunState.None);
        }

        public void Reset()
        {
            _isFirstInstall = false;
            _isFirstUpdate = false;
        }
    }
}
