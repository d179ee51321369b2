using System;
using System.Diagnostics;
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
    /// Measures, at each read, the time a ping to the default gateway (the first hop of every
    /// route out) takes to be answered; zero when it is not answered.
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
                        // Timed here: the reply's round trip has whole milliseconds only.
                        var stopwatch = Stopwatch.StartNew();
                        var reply = ping.Send(gateway, PingTimeoutMilliseconds);
                        return reply.Status == IPStatus.Success ? stopwatch.Elapsed : TimeSpan.Zero;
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
