using System;
using System.Net.NetworkInformation;
using Foundation.Common.Networking.NetworkInterfaceStatus;
using NLog;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// Measures the network latency.
    /// </summary>
    public interface ILatencyService
    {
        TimeSpan Latency { get; }
    }

    /// <summary>
    /// Measures, at each read, the round trip of a ping to the default gateway (the first hop of
    /// every route out); zero when it cannot be measured.
    /// </summary>
    public sealed class LatencyService : ILatencyService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private const int PingTimeoutMilliseconds = 1000;

        public TimeSpan Latency
        {
            get
            {
                var gateway = PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultGateway();
                if (gateway == null)
                {
                    return TimeSpan.Zero;
                }
                try
                {
                    using (var ping = new Ping())
                    {
                        var reply = ping.Send(gateway, PingTimeoutMilliseconds);
                        return reply.Status == IPStatus.Success ? TimeSpan.FromMilliseconds(reply.RoundtripTime) : TimeSpan.Zero;
                    }
                }
                catch (Exception ex) when (ex is PingException || ex is InvalidOperationException || ex is NotSupportedException)
                {
                    Log.Debug(ex, "Ping to {0} failed.", gateway);
                    return TimeSpan.Zero;
                }
            }
        }
    }
}
