using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Backend.Events;
using Calnoren.Service.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Events;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc.Subscription;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.Sdk;
using ServiceRunner;
using Xunit;

namespace Calnoren.Tests.Service
{
    /// <summary>
    /// What the service does outside the client's calls: the host's events, the updater, exception tracking and discovery settings.
    /// </summary>
    public sealed class ServiceHostTests : IClassFixture<BackendFixture>
    {
        /// <summary>
        /// The installer that tests/Calnoren.Tests/backend-data.json offers as version 99.0.0, 17 bytes long.
        /// </summary>
        private const string Installer = "/tmp/calnoren-tests-update.sh";

        private readonly BackendFixture _backend;

        public ServiceHostTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task CustomCommandsStartTheClientWithTheirArguments()
        {
            // This stands in for the client: a shell script beside the assembly that holds
            // ClientAppHelper. Each run appends its arguments as one line to the started file.
            string client = Path.Combine(Path.GetDirectoryName(typeof(ClientAppHelper).Assembly.Location), ClientAppHelper.ClientFileName);
            string started = Path.Combine(Path.GetTempPath(), "calnoren-tests-started.txt");
            // Lines left from an earlier run would shift the indexes the loop checks.
            File.Delete(started);
            File.WriteAllText(client, "#!/bin/sh\necho \"$@\" >> " + started + "\n");
            Process.Start("chmod", "+x " + client).WaitForExit();
            try
            {
                var app = new ServiceApplication();
                // The test expects 127 and 131 to start no client. Any line they wrote would come
                // first and break the expected order.
                app.HandleExternalCommand(127);
                app.HandleExternalCommand(131);
                int count = 0;
                // Each command must append exactly one line; count is the index of the line it
                // should have written.
                foreach (var (command, arguments) in new[] { (128, "s426"), (129, "s412"), (130, "s480 s522") })
                {
                    app.HandleExternalCommand(command);
                    Assert.True(await Eventually(() => File.Exists(started) && File.ReadAllLines(started).Length > count));
                    Assert.Equal(arguments, File.ReadAllLines(started)[count++]);
                }
            }
            finally
            {
                // The script sits beside the test assembly, so it is removed even when an
                // assertion fails.
                File.Delete(client);
            }
        }

        [Fact]
        public async Task ResumeReconnectsOnlyWhenTheTunnelWasUpAtSuspend()
        {
            var app = new ServiceApplication();
            app.Bootstrap();
            await app.Start();
            var events = new ChannelClient();
            var client = events.Channel;
            try
            {
                client.SubscribeToEvents();
                client.InternalSignIn(new SignInInfo { Login = "resume", Password = "secret" });
                client.SetVirtualLocation("us");
                client.ConnectVpn(ConnectionReason.User);
                Assert.True(await Eventually(() => events.LastState == ConnectionState.Connected));

                app.HandlePowerEvent(PowerBroadcastStatus.Suspend);
                Assert.True(await Eventually(() => events.LastState == ConnectionState.Disconnected));
                app.HandlePowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                Assert.True(await Eventually(() => events.LastState == ConnectionState.Connected));
                // Resume must reconnect to the location requested before suspend, not just to any
                // location.
                ServiceRegistry.Instance.GetInstance<IVpnEngine>().GetRequestedLocation(out string location, out _, out _, out _);
                Assert.Equal("us", location);

                client.DisconnectVpn(ConnectionReason.User);
                Assert.True(await Eventually(() => events.LastState == ConnectionState.Disconnected));
                app.HandlePowerEvent(PowerBroadcastStatus.Suspend);
                app.HandlePowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                // A resume that does nothing gives no state to wait for, so a fixed delay gives
                // any reconnect time to show.
                await Task.Delay(3000);
                Assert.Equal(ConnectionState.Disconnected, events.LastState);
            }
            finally
            {
                events.Abort();
                await app.Stop(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task UpdaterConfiguredByTheChannelReadiesTheOfferedInstallerAndItsHistoryOutlivesTheChannel()
        {
            // The updater runs this installer, so it must exist and exit 0 before the check.
            File.WriteAllText(Installer, "#!/bin/sh\nexit 0\n");

            var channel = new ManagementChannelImpl(new ChannelEventsBehavior());
            try
            {
                Assert.Equal(CheckUpdateResult.UpdateFileReady, await (await ConfiguredUpdater()).CheckForUpdate(CancellationToken.None));
            }
            finally
            {
                await channel.DisposeAsync();
            }

            // A new channel builds a new updater; it can only report the update ready if what the
            // first one readied was kept.
            channel = new ManagementChannelImpl(new ChannelEventsBehavior());
            try
            {
                Assert.True(await (await ConfiguredUpdater()).IsUpdateReady());
            }
            finally
            {
                await channel.DisposeAsync();
            }
        }

        [Fact]
        public async Task ExceptionReportedBeforeTheChannelIsBuiltIsTrackedOnceItIsBuilt()
        {
            // The Guid keeps the message unique, so state left on the backend by other tests
            // cannot match.
            string message = "early " + Guid.NewGuid();
            var app = new ServiceApplication();
            app.Bootstrap();
            // This is reported after Bootstrap but before Start, while the channel is not yet
            // built, so it must be held until the channel exists.
            ExceptionPolicy.ReportException(new InvalidOperationException(message));
            await app.Start();
            try
            {
                Assert.True(await Eventually(() => _backend.Post("TestApi/State", "{}").Contains(message)));
            }
            finally
            {
                await app.Stop(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task SdConfigServiceRepublishesQueriedGprSettings()
        {
            var channel = new ManagementChannelImpl(new ChannelEventsBehavior());
            try
            {
                var republished = new TaskCompletionSource<GprSettingsData>();
                var sdConfig = ServiceRegistry.Instance.GetInstance<ISdConfigService>();
                // The subscription is made before the query so the republish cannot be missed.
                // TrySetResult tolerates the event arriving more than once.
                using (ServiceRegistry.Instance.GetInstance<IEventBus>().Subscribe<GprSettingsDataUpdatedEvent>(e => Task.FromResult(republished.TrySetResult(e.Data))))
                {
                    var queried = await sdConfig.QueryGprSettings();
                    // WhenAny returns whichever task finished first; republished.Task must beat
                    // the 10 s delay.
                    Assert.Same(republished.Task, await Task.WhenAny(republished.Task, Task.Delay(10000)));
                    var data = await republished.Task;
                    Assert.Equal(new[] { "http://localhost:8732/" }, data.PrimaryUrls);
                    Assert.Equal(new[] { "http://127.0.0.1:8732/" }, data.BackupUrls);
                    Assert.Equal(queried.PrimaryUrls, data.PrimaryUrls);
                }
            }
            finally
            {
                await channel.DisposeAsync();
            }
        }

        private static async Task<Updater> ConfiguredUpdater()
        {
            // The cast reaches Updater, which is not on the interface. The configurator sets it
            // some time after startup, hence the wait.
            var configurator = (UpdateConfigurator)ServiceRegistry.Instance.GetInstance<IUpdateConfigurator>();
            Assert.True(await Eventually(() => configurator.Updater != null));
            return configurator.Updater;
        }

        /// <summary>
        /// This polls up to 150 times, 100 ms apart, about 15 s. It checks once more after the last
        /// delay, so a condition met during it still counts.
        /// </summary>
        private static async Task<bool> Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            return condition();
        }
    }
}
