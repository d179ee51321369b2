using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calnoren.Service.Diagnostics;
using Calnoren.Service.Settings;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Common.Networking.NetworkInterfaceStatus;
using Foundation.NativeCrashReport;
using Foundation.Vpn;
using Foundation.Vpn.Advanced;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using NLog;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// The troubleshooting checks the client runs by name; each answers from the services.
    /// </summary>
    public sealed class Diagnostics : IServiceDiagnostics
    {
        /// <summary>
        /// Record keeps about the 20 latest results and drops the oldest first.
        /// </summary>
        private const int RecentCount = 20;
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is shared by all instances, and Cancellation.Cancel swaps it rather than resetting
        /// it. Checks that read Token before the swap are cancelled; checks started later run with
        /// the new source.
        /// </summary>
        private static CancellationTokenSource _cancellation = new CancellationTokenSource();

        private readonly ConcurrentQueue<DiagnosticsResult> _recent = new ConcurrentQueue<DiagnosticsResult>();
        private readonly IVpnEngine _engine;
        private readonly IVpnSessionStatistic _statistic;
        private readonly INetworkDiscoveryManager _discovery;
        private readonly ILatencyService _latency;
        private readonly IDnsSettingsManager _dns;
        private readonly IServiceDiscoverer _discoverer;
        private readonly INativeCrashMonitor _crashMonitor;

        public Diagnostics(
            IVpnEngine engine,
            IVpnSessionStatistic statistic,
            INetworkDiscoveryManager discovery,
            ILatencyService latency,
            IDnsSettingsManager dns,
            IServiceDiscoverer discoverer,
            INativeCrashMonitor crashMonitor)
        {
            _engine = Guard.NotNull(engine, nameof(engine));
            _statistic = Guard.NotNull(statistic, nameof(statistic));
            _discovery = Guard.NotNull(discovery, nameof(discovery));
            _latency = Guard.NotNull(latency, nameof(latency));
            _dns = Guard.NotNull(dns, nameof(dns));
            _discoverer = Guard.NotNull(discoverer, nameof(discoverer));
            _crashMonitor = Guard.NotNull(crashMonitor, nameof(crashMonitor));
        }

        /// <summary>
        /// The checks are static callbacks, so each call resolves the instance from the registry.
        /// </summary>
        private static Diagnostics Instance => ServiceRegistry.Instance.GetInstance<Diagnostics>();

        /// <summary>
        /// The results of the checks run lately, passed when all of them passed.
        /// </summary>
        public static Task<DiagnosticsResult> GetRecentDiagnostics(EmptyRequest request)
        {
            // This is a snapshot. With no recorded results, All yields true, so the check passes
            // with empty details; its own result is not recorded.
            var recent = Instance._recent.ToArray();
            return Task.FromResult(new DiagnosticsResult
            {
                Check = nameof(GetRecentDiagnostics),
                Passed = recent.All(r => r.Passed),
                Details = string.Join(Environment.NewLine, recent.Select(r => $"{r.Check}: {(r.Passed ? "passed" : "failed")} - {r.Details}")),
            });
        }

        /// <summary>
        /// Samples the latency as many times as the request (or the settings) say.
        /// </summary>
        public static Task<DiagnosticsResult> MeasureNetworkQuality(Request request)
        {
            var instance = Instance;
            var token = _cancellation.Token;
            return instance.Run(nameof(MeasureNetworkQuality), async () =>
            {
                // A null request, or zero or negative Samples, falls back to the setting, with at
                // least one sample. For example, Samples 0 with a setting of 0 gives 1 sample.
                var samples = request?.Samples > 0 ? request.Samples : Math.Max(1, ServiceSettings.Default.NetworkQualitySamples);
                var answered = new System.Collections.Generic.List<TimeSpan>();
                for (var i = 0; i < samples; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // The token only stops the read if it is cancelled before the task starts; a
                    // read already running is not interrupted.
                    var latency = await Task.Run(() => instance._latency.Latency, token).ConfigureAwait(false);
                    // A zero or negative latency counts as an unanswered sample.
                    if (latency > TimeSpan.Zero)
                    {
                        answered.Add(latency);
                    }
                }
                // Only answered samples are averaged, giving 0 when none answered. For example,
                // 20, 30 and 40 ms out of 5 samples report 3 of 5 answered at 30 ms, and the check
                // fails.
                var average = answered.Count == 0 ? 0 : answered.Average(l => l.TotalMilliseconds);
                return (answered.Count == samples, $"{answered.Count} of {samples} samples answered, average latency {average:0} ms");
            });
        }

        /// <summary>
        /// Suggests the default location when the requested one is not among the available locations.
        /// </summary>
        public static Task<DiagnosticsResult> SuggestBetterLocation(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(SuggestBetterLocation), async () =>
            {
                var codes = (await instance._discoverer.QueryVirtualLocations().ConfigureAwait(false)).Select(l => l.Code).ToList();
                instance._engine.GetRequestedLocation(out var countryCode, out _, out var cityCode, out _);
                // The code is the country, or country-city when a city is set; matching ignores
                // case.
                var current = cityCode == null ? countryCode : countryCode + "-" + cityCode;
                // With no requested location, the check fails and suggests the default.
                return current != null && codes.Contains(current, StringComparer.OrdinalIgnoreCase)
                    ? (true, $"Location {current} is available")
                    : (false, $"Location {current ?? "(none)"} is not available; suggested: {VpnLocation.Default.Code}");
            });
        }

        public static Task<DiagnosticsResult> TestVpnConnection(EmptyRequest request)
        {
            var instance = Instance;
            // This is the same test as TestVpnConnected, but it goes through Run, so an exception
            // becomes a failed result instead of a faulted task.
            return instance.Run(nameof(TestVpnConnection), () => Task.FromResult(instance.TunnelState(VpnEngineState.Connected)));
        }

        public static Task<VpnConnectingDiagnosticsResult> TestVpnConnecting(EmptyRequest request)
        {
            var instance = Instance;
            // This does not go through Run, so an exception here reaches the caller instead of
            // becoming a recorded result.
            var state = instance._engine.State;
            return Task.FromResult(instance.Record(new VpnConnectingDiagnosticsResult
            {
                Check = nameof(TestVpnConnecting),
                Passed = state == VpnEngineState.Connecting || state == VpnEngineState.Connected,
                Details = $"Tunnel {state}",
            }));
        }

        public static Task<VpnConnectedDiagnosticsResult> TestVpnConnected(EmptyRequest request)
        {
            var instance = Instance;
            var (passed, details) = instance.TunnelState(VpnEngineState.Connected);
            return Task.FromResult(instance.Record(new VpnConnectedDiagnosticsResult
            {
                Check = nameof(TestVpnConnected),
                Passed = passed,
                Details = details,
            }));
        }

        public static Task<DiagnosticsResult> TestDeviceNetwork(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(TestDeviceNetwork), () =>
            {
                var address = PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultLocalAddress();
                var internet = instance._discovery.IsConnectedToInternet;
                return Task.FromResult((internet, $"Local address {address?.ToString() ?? "(none)"}, internet {(internet ? "reachable" : "unreachable")}"));
            });
        }

        public static Task<DiagnosticsResult> CheckCouldConnectToService(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(CheckCouldConnectToService), async () =>
            {
                var locations = await instance._discoverer.QueryVirtualLocations().ConfigureAwait(false);
                // Passes whenever the query returns; it can fail only by throwing, which Run turns
                // into a failed result.
                return (true, $"The service answered with {locations.Count()} locations");
            });
        }

        /// <summary>
        /// The connection is optimal while the tunnel is up and the latency is below the configured one.
        /// </summary>
        public static Task<DiagnosticsResult> CheckWhetherConnectionOptimal(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(CheckWhetherConnectionOptimal), async () =>
            {
                // No token is passed here, so Cancellation does not stop this check.
                var latency = await Task.Run(() => instance._latency.Latency).ConfigureAwait(false);
                var connected = instance._engine.State == VpnEngineState.Connected;
                var optimal = TimeSpan.FromMilliseconds(ServiceSettings.Default.OptimalLatencyMilliseconds);
                // Fails at or above the threshold, and when no latency was measured.
                return (connected && latency > TimeSpan.Zero && latency < optimal,
                    $"Tunnel {(connected ? "up" : "down")}, latency {latency.TotalMilliseconds:0} ms");
            });
        }

        /// <summary>
        /// The device has a default route, and DNS protection is on only while the tunnel is up.
        /// </summary>
        public static Task<DiagnosticsResult> CheckDeviceConfiguration(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(CheckDeviceConfiguration), () =>
            {
                var gateway = PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultGateway();
                var dnsProtected = instance._dns.GetStatus() == DnsStatus.DnsStatusOnlyCALNOREN;
                var connected = instance._engine.State == VpnEngineState.Connected;
                // Fails without a default gateway, or when DNS protection is on while the tunnel
                // is down.
                return Task.FromResult((gateway != null && (connected || !dnsProtected),
                    $"Default gateway {gateway?.ToString() ?? "(none)"}, DNS {(dnsProtected ? "protected" : "unprotected")}, tunnel {(connected ? "up" : "down")}"));
            });
        }

        public static Task<DiagnosticsResult> CheckNativeCrash(EmptyRequest request)
        {
            var instance = Instance;
            return instance.Run(nameof(CheckNativeCrash), () =>
            {
                var dumps = instance._crashMonitor.CrashDumps;
                // Any dump on record fails the check.
                return Task.FromResult((dumps.Count == 0, dumps.Count == 0
                    ? "No native crash dumps"
                    : "Native crash dumps: " + string.Join(", ", dumps.Select(System.IO.Path.GetFileName))));
            });
        }

        private (bool Passed, string Details) TunnelState(VpnEngineState expected)
        {
            var state = _engine.State;
            var counters = _statistic.Counters;
            // Null counters are reported as 0 bytes.
            return (state == expected, $"Tunnel {state}, received {counters?.ReceivedBytes ?? 0} B, sent {counters?.TransmittedBytes ?? 0} B");
        }

        private async Task<DiagnosticsResult> Run(string check, Func<Task<(bool Passed, string Details)>> test)
        {
            DiagnosticsResult result;
            try
            {
                var (passed, details) = await test().ConfigureAwait(false);
                result = new DiagnosticsResult { Check = check, Passed = passed, Details = details };
            }
            catch (OperationCanceledException)
            {
                // A cancelled check is recorded with Passed left false and is not logged.
                result = new DiagnosticsResult { Check = check, Details = "Cancelled" };
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Diagnostics check {0} failed.", check);
                // Any other error is logged and recorded as failed, with the innermost message.
                result = new DiagnosticsResult { Check = check, Details = ex.GetBaseException().Message };
            }
            return Record(result);
        }

        private T Record<T>(T result) where T : DiagnosticsResult
        {
            _recent.Enqueue(result);
            // Concurrent Record calls can briefly leave more than RecentCount entries, so each
            // call trims until the count fits or the queue is empty.
            while (_recent.Count > RecentCount && _recent.TryDequeue(out _))
            {
            }
            return result;
        }

        /// <summary>
        /// The outcome of a check.
        /// </summary>
        public class DiagnosticsResult
        {
            public string Check { get; set; }

            public bool Passed { get; set; }

            public string Details { get; set; }
        }

        /// <summary>
        /// The outcome of the check made while connecting.
        /// </summary>
        public sealed class VpnConnectingDiagnosticsResult : DiagnosticsResult
        {
        }

        /// <summary>
        /// The outcome of the check made once connected.
        /// </summary>
        public sealed class VpnConnectedDiagnosticsResult : DiagnosticsResult
        {
        }

        /// <summary>
        /// A check's request without parameters.
        /// </summary>
        public sealed class EmptyRequest
        {
        }

        /// <summary>
        /// A measuring check's request.
        /// </summary>
        public sealed class Request
        {
            /// <summary>
            /// The number of samples; zero for the configured number.
            /// </summary>
            public int Samples { get; set; }
        }

        /// <summary>
        /// Cancels the checks that are running.
        /// </summary>
        public sealed class Cancellation
        {
            public static void Cancel(Cancellation cancellation)
            {
                Log.Info("Diagnostics cancelled.");
                // Swaps in a new source before cancelling the old one, so a check started right
                // after this runs uncancelled, and concurrent calls each cancel a different
                // source.
                Interlocked.Exchange(ref _cancellation, new CancellationTokenSource()).Cancel();
            }
        }
    }
}
