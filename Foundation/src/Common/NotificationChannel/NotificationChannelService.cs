using System;
using System.Collections.Generic;
using System.Threading;
using Foundation.Common.Rpc;
using NLog;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Reports each new message of one channel.
    /// </summary>
    public interface INotificationChannelService<T>
    {
        event ValueEventHandler<T> NotificationReceived;
    }

    /// <summary>
    /// Asks the backend for the channel's messages shortly after start and then hourly, and reports the ones not
    /// seen before.
    /// </summary>
    public sealed class NotificationChannelService<T> : ApiClient, INotificationChannelService<T>
        where T : NotificationMessage
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan FirstQuery = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan Period = TimeSpan.FromHours(1);

        /// <summary>
        /// Ids are remembered only in memory, so after a restart current messages are reported
        /// again.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        private readonly Timer _timer;

        public NotificationChannelService(ConnectionOptions options)
            : base(options, "NotificationApi")
        {
            // First query after 5 seconds, then hourly; a slow query can overlap the next one,
            // hence the lock on _seen.
            _timer = new Timer(_ => Query(), null, FirstQuery, Period);
        }

        public event ValueEventHandler<T> NotificationReceived;

        public override void Dispose()
        {
            _timer.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Async void: any exception must be caught here or it would escape onto the thread pool.
        /// </summary>
        private async void Query()
        {
            try
            {
                // The call name is derived from the type: T = MarketingMessage gives
                // "QueryMarketingMessage".
                var messages = await CallAsync<T[]>(null, default, "Query" + typeof(T).Name).ConfigureAwait(false);
                // A null answer counts as no messages.
                foreach (var message in messages ?? new T[0])
                {
                    bool isNew;
                    lock (_seen)
                    {
                        // Add is false for an Id already seen; the event is raised outside the
                        // lock.
                        isNew = _seen.Add(message.Id);
                    }

                    if (isNew)
                    {
                        NotificationReceived?.Invoke(this, new ValueEventArgs<T>(message));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "The {0} channel could not be queried.", typeof(T).Name);
            }
        }
    }
}
