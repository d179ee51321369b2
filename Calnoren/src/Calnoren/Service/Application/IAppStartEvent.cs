/*
 * Declares the "app_start" tracked event as an interface of settable properties filled at
 * application start; two properties map to explicit keys through PropertyMetadata, and the others
 * carry no such attribute.
 */
using Foundation.Common.Data.Declarative;
using Foundation.Common.Tracking.Declarative;
using Foundation.Common.Tracking;

namespace Calnoren.Service.Application
{
    [EventMetadata("app_start")]
    public interface IAppStartEvent :
        IMetaEvent<IAppStartEvent>
    {
        string Reason { get; set; }

        int First { get; set; }

        int Graceful { get; set; }

        long InstallationTime { get; set; }

        int Uptime { get; set; }

        [PropertyMetadata("_win_iever")]
        string InternetExplorerVersion { get; set; }

        [PropertyMetadata("_win_netfx")]
        string FrameworkVersion { get; set; }
    }
}
