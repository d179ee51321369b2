using System;
using System.Collections.Generic;
using System.Threading;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Common.Rpc;
using NLog;

namespace Calnoren.Service.Backend
{
    /// <summary>
    /// The application's configuration from the backend: the trialware terms.
    /// </summary>
    public interface IAppConfigService
    {
        event ValueEventHandler<TrialwareStatus> TrialwareStatusChanged;
    }

    /// <summary>
    /// Asks the premium backend for the trial terms shortly after start and then hourly, and reports a changed
    /// threshold.
    /// </summary>
    internal sealed class AppConfigService : IAppConfigService, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan FirstQuery = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan Period = TimeSpan.FromHours(1);

        private readonly ApiClient<IPremiumApi> _client;
        private readonly Timer _timer;
        private double? _threshold;

        public AppConfigService(ConnectionOptions options)
        {
            _client = new ApiClient<IPremiumApi>(Guard.NotNull(options, nameof(options)));
            // The timer starts in the constructor: the first query runs five seconds after
            // construction, then hourly, each on a thread-pool thread.
            _timer = new Timer(_ => Query(), null, FirstQuery, Period);
        }

        public event ValueEventHandler<TrialwareStatus> TrialwareStatusChanged;

        public void Dispose()
        {
            // The timer goes first so no new query starts against a disposed client.
            _timer.Dispose();
            _client.Dispose();
        }

        /// <summary>
        /// This is async void, so nothing may escape it; the catch below logs every failure
        /// instead.
        /// </summary>
        private async void Query()
        {
            try
            {
                var info = await _client.InvokeAsync(x => x.GetTrialwareStatus()).ConfigureAwait(false);
                // Only a changed threshold raises the event. _threshold starts null, so the first
                // answer that carries a value raises it.
                if (_threshold == info.FailoverDays)
                {
                    return;
                }

                _threshold = info.FailoverDays;
                // A changed threshold starts a fresh record dated today in UTC ("yyyyMMdd") with
                // both usage counters at zero, and unlocked.
                var status = new TrialwareStatus
                {
                    Record = new KeyedValueMetadata
                    {
                        Key = TrialwareStatus.RecordName,
                        Metadata = new Dictionary<string, string>
                        {
                            { TrialwareStatus.StartDayNameName, DateTime.UtcNow.Date.ToString("yyyyMMdd") },
                            { TrialwareStatus.CurrentDayUsageName, "0" },
                            { TrialwareStatus.OverallUsageName, "0" }
                        }
                    },
                    Threshold = info.FailoverDays,
                    IsLocked = false
                };
                TrialwareStatusChanged?.Invoke(this, new ValueEventArgs<TrialwareStatus>(status));
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "The trialware terms could not be queried.");
            }
        }
    }
}
