/*
 * Exposes the channel's location, support and traffic calls. Most members hand a lambda and a
 * string tag to SafeInvokeAsync and return its result. The quick-connect getter returns the stored
 * _chosenQuickLocation, and SetVirtualLocation writes the shared _virtualLocation setting.
 * GetVirtualLocations handles its own exceptions instead of using the wrapper.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Analytics;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Threading;
using Foundation.NativeCrashReport;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Settings;
using NLog;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        public async Task<string> GetQuickConnectLocation()
        { 
            await new SwitchToThreadPool();

            return _chosenQuickLocation;
        }

        public async Task<Article[]> GetArticlesBy(long sectionId, string locale)
        { 
            // The returned sequence becomes an array inside the wrapped lambda, so it is
            // enumerated during the SafeInvokeAsync call rather than later by the caller.
            return await SafeInvokeAsync(async () => (await _helpService.GetArticlesBy(sectionId, locale)).ToArray(), "7856"); 
        }

        public async Task<SubmitReviewResponse> SubmitReview(Review review)
        { 
            return await SafeInvokeAsync(() => InternalSubmitReview(review), "88");
        }

        public async Task<TicketRequest> SubmitTicketRequest(TicketRequest ticketRequest)
        { 
            return await SafeInvokeAsync(() => InternalSubmitTicketRequest(ticketRequest), "2365");
        }

        public async Task<string[]> GetVirtualLocations()
        {
            try 
            { 
                // Each location gives a one-element array, so this yields exactly one code per
                // location, in query order.
                return (await _serviceDiscoverer.QueryVirtualLocations()).SelectMany(static location => new[] { location.Code }).ToArray();
            } 
            catch (Exception e) 
            { 
                Logger.Error(e, "Could not query virtual locations");
                // Any failure gives a one-element array holding the default location's code
                // instead of an exception.
                return new[] { VpnLocation.Default.Code };
            }
        }

        public async Task<bool> ChooseQuickConnect(string quickLocation)
        { 
            return await SafeInvokeAsync(() => InternalChooseQuickConnect(quickLocation), "8889");
        }

        public async Task SetVirtualLocation(string location)
        {
            await SafeInvokeAsync(async () =>
            {
                // The comparison ignores case, so "US" after "us" counts as unchanged: nothing is
                // stored and no reconnect happens.
                if (!string.Equals(_virtualLocation.Value, location, StringComparison.OrdinalIgnoreCase))
                {
                    _virtualLocation.Value = location;

                    // A reconnect happens only when the connection is not disconnected; otherwise
                    // only the stored value changes.
                    if (!_vpnConnectionService.IsDisconnected())
                        await InternalConnectTo(location, "4644");
                }
            }, "8012");
        }

        public async Task<UserTrafficStatistics[]> GetUsersTrafficStatistics()
        { 
            return await SafeInvokeAsync(InternalGetUsersTrafficStatistics, "3556");
        }

        public async Task<double> GetBandwidthLimitRemainingMicroseconds()
        {
            return await SafeInvokeAsync(async () =>
            {
                return await VpnBandwidthLimitScheduler.Instance.GetRemainingMicroseconds();
            }, "100512");
        }
    }
}
