using System.Threading.Tasks;
using Calnoren.Service.Backend.VpnConnection;
using Foundation.Common;

namespace Calnoren.Service.Backend.Connection
{
    /// <summary>
    /// Controls the tunnel process.
    /// </summary>
    public interface IConnectionManager
    {
        /// <summary>
        /// Brings the tunnel down, e.g. before the machine sleeps.
        /// </summary>
        Task StopConnectionProcess();
    }

    /// <summary>
    /// Stops the tunnel through the VPN connection.
    /// </summary>
    internal sealed class ConnectionManager : IConnectionManager
    {
        private readonly IVpnConnectionService _connection;

        public ConnectionManager(IVpnConnectionService connection)
        {
            _connection = Guard.NotNull(connection, nameof(connection));
        }

        public Task StopConnectionProcess() => _connection.Disconnect(nameof(StopConnectionProcess));
    }
}
