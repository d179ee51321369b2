/*
 * Contract for downloading the file described by an UpdateInfo, with cancellation, and for
 * deleting that downloaded file afterwards.
 */
namespace Foundation.Update
{
    using System.Threading;
    using System.Threading.Tasks;
    using Vpn.ServiceDiscovery;

    internal interface IUpdateFileDownloader
    {
        Task Download(UpdateInfo updateInfo, CancellationToken cancellationToken);
        void DeleteUpdateFile();
    }
}
