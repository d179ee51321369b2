using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Vpn.ServiceDiscovery
{
	/// <summary>
	/// Asks service discovery for the newest offered update; null when none is offered.
	/// </summary>
	public interface IUpdateInfoDiscoverer
	{
		Task<UpdateInfo> QueryUpdateInfo(CancellationToken cancellationToken);
	}
}
