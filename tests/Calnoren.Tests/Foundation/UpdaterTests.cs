using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Premium;
using Foundation.Update;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Xunit;

namespace Calnoren.Tests.Foundation
{
    public sealed class UpdaterTests : IDisposable
    {
        private static readonly Version CurrentVersion = new Version(1, 0, 0);

        /// <summary>
        /// Each test instance gets its own folder and registry key; Dispose removes the folder.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private readonly RegistryDataContainer _store = new RegistryDataContainer(@"Calnoren.Tests\" + Guid.NewGuid().ToString("N"));
        private readonly Notificator _notificator = new Notificator();

        public UpdaterTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        [Fact]
        public async Task NewerVersionIsDownloadedValidatedKeptAndAnnounced()
        {
            // The offered size is the installer's real length, so a complete download matches it.
            var offer = Offer(new Version(2, 0, 0), MakeInstaller("exit 0"));

            // A 10 ms interval makes the background check run without being called; the test then
            // waits for the notification.
            using (var configurator = Configure(offer, TimeSpan.FromMilliseconds(10)))
            {
                // WhenAny returns the Shown task only if the notification came within the 10 s
                // delay.
                Assert.Same(_notificator.Shown.Task, await Task.WhenAny(_notificator.Shown.Task, Task.Delay(10000)));
                Assert.Equal(offer.Size, new FileInfo(configurator.Config.UpdateFilePath).Length);
            }

            var history = History();
            Assert.Equal(new Version(2, 0, 0), history.GetLastUpdateInfo().Version);
            Assert.Equal(UpdateError.None, history.GetLastUpdateAttempt().LastError);
        }

        [Fact]
        public async Task OfferNotNewerIsOld()
        {
            // An offer equal to the running version counts as old, and nothing is downloaded.
            using (var configurator = Configure(Offer(CurrentVersion, MakeInstaller("exit 0"))))
            {
                Assert.Equal(CheckUpdateResult.UpdateIsOld, await configurator.Updater.CheckForUpdate(CancellationToken.None));
                Assert.False(File.Exists(configurator.Config.UpdateFilePath));
            }
        }

        [Fact]
        public async Task FileOfWrongSizeIsRefusedAndNotDownloadedAgain()
        {
            var offer = Offer(new Version(2, 0, 0), MakeInstaller("exit 0"));
            // One byte more than the file holds, so the size check after the download must fail.
            offer.Size += 1;

            using (var configurator = Configure(offer))
            {
                // One try and no pause, so the failure comes back from this single call.
                configurator.Config.MaxDownloadUpdateTries = 1;
                configurator.Config.PauseBetweenTries = TimeSpan.Zero;

                var error = await Assert.ThrowsAsync<UpdateException>(() => configurator.Updater.CheckForUpdate(CancellationToken.None));
                Assert.Equal(UpdateError.InvalidUpdateFileSize, error.Error);
                Assert.Equal(UpdateError.InvalidUpdateFileSize, History().GetLastUpdateAttempt().LastError);

                // The same offer is not fetched again: the second check reports the file as
                // invalid and raises no notification.
                Assert.Equal(CheckUpdateResult.InvalidUpdateFile, await configurator.Updater.CheckForUpdate(CancellationToken.None));
                Assert.False(_notificator.Shown.Task.IsCompleted);
            }
        }

        [Fact]
        public async Task RunUpdateRecordsNonZeroExitCodeAndKeepsASuccessfulRun()
        {
            // The installer exits with code 3, which RunUpdate must treat as a failure.
            using (var configurator = Configure(Offer(new Version(2, 0, 0), MakeInstaller("exit 3"))))
            {
                Assert.Equal(CheckUpdateResult.UpdateFileReady, await configurator.Updater.CheckForUpdate(CancellationToken.None));
                Assert.True(await configurator.Updater.IsUpdateReady());
                // Sets the execute bit so the shell script can be run as the installer.
                MakeExecutable(configurator.Config.UpdateFilePath);

                var error = await Assert.ThrowsAsync<UpdateException>(() => configurator.Updater.RunUpdate());

                Assert.Equal(UpdateError.InvalidUpdateFileExitCode, error.Error);
                var attempt = History().GetLastUpdateAttempt();
                Assert.Equal(UpdateError.InvalidUpdateFileExitCode, attempt.LastError);
                // The attempt number here is 2, one more than after the download alone.
                Assert.Equal(2, attempt.AttemptNo);
                // A failed installer is deleted. A successful run keeps it, as the second block
                // checks.
                Assert.False(File.Exists(configurator.Config.UpdateFilePath));
            }

            // Uses the same store, so history carries on from the failed run above.
            using (var configurator = Configure(Offer(new Version(3, 0, 0), MakeInstaller("exit 0"))))
            {
                Assert.Equal(CheckUpdateResult.UpdateFileReady, await configurator.Updater.CheckForUpdate(CancellationToken.None));
                MakeExecutable(configurator.Config.UpdateFilePath);

                await configurator.Updater.RunUpdate();

                Assert.Equal(UpdateError.None, History().GetLastUpdateAttempt().LastError);
                Assert.True(File.Exists(configurator.Config.UpdateFilePath));
            }
        }

        /// <summary>
        /// Every configurator shares this test's store, folder and notificator. One hour by default
        /// keeps the background check out of a test's way, and Wait blocks until configuring has
        /// finished.
        /// </summary>
        private UpdateConfigurator Configure(UpdateInfo offer, TimeSpan? interval = null)
        {
            var configurator = new UpdateConfigurator(new Product(_directory), _store, new Discoverer(offer), _notificator, new UserStatus());
            configurator.CheckInterval = interval ?? TimeSpan.FromHours(1);
            configurator.Configure().Wait();
            return configurator;
        }

        /// <summary>
        /// Reads the same store keys that the updater's history is checked under. The last argument
        /// is passed through unchanged.
        /// </summary>
        private UpdateHistorian History() => new UpdateHistorian(
            new JsonEnumerableStorage<UpdateInfo>(_store, "Update.Infos"),
            new JsonEnumerableStorage<UpdateAttempt>(_store, "Update.Attempts"),
            10);

        /// <summary>
        /// A local path gives a file URI. The size is cast to int.
        /// </summary>
        private static UpdateInfo Offer(Version version, string installer) =>
            new UpdateInfo { Version = version, Uri = new Uri(installer), Size = (int)new FileInfo(installer).Length };

        private string MakeInstaller(string body)
        {
            // Every call writes the same file, so a later offer replaces the earlier installer.
            string path = Path.Combine(_directory, "offered-installer");
            // A /bin/sh script with LF line endings; the body sets the exit code.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            return path;
        }

        /// <summary>
        /// Waits for chmod to finish so the bit is set before the run.
        /// </summary>
        private static void MakeExecutable(string path) => Process.Start("chmod", "+x " + path).WaitForExit();

        internal sealed class Product : IProductInstance, IProductConfig
        {
            public Product(string tempPath) => TempPath = Path.Combine(tempPath, "temp");

            public string DisplayName => "Calnoren";
            /// <summary>
            /// Offers are compared with 1.0.0: anything not newer counts as old.
            /// </summary>
            public Version Version => CurrentVersion;
            public IValueProvider<string> DeviceHash => ValueProvider.Create("device");
            public IValueProvider<string> Channel => ValueProvider.Create("tests");
            public IProductConfig Config => this;
            public string TempPath { get; }
        }

        private sealed class Discoverer : IUpdateInfoDiscoverer
        {
            private readonly UpdateInfo _offer;

            public Discoverer(UpdateInfo offer) => _offer = offer;

            public Task<UpdateInfo> QueryUpdateInfo(CancellationToken cancellationToken) => Task.FromResult(_offer);
        }

        internal sealed class Notificator : IUpdateNotificator
        {
            public TaskCompletionSource<bool> Shown { get; } = new TaskCompletionSource<bool>();

            public Task CloseNotification() => Task.CompletedTask;

            public Task ShowNotification()
            {
                // TrySetResult, so a second notification does not throw.
                Shown.TrySetResult(true);
                return Task.CompletedTask;
            }
        }

        internal sealed class UserStatus : IUserStatus
        {
            public bool IsPremium => false;

            public bool FreeCloudUsed { get; set; }

            public Task SetPremium(bool premium) => Task.CompletedTask;
        }
    }
}
