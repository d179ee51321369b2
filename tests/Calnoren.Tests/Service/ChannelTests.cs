using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Settings;
using Calnoren.Service.Tracking;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Extensions;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Newtonsoft.Json.Linq;
using ServiceRunner;
using Xunit;

namespace Calnoren.Tests.Service
{
    /// <summary>
    /// The channel's operations, on a channel built as ServiceApplication.Start builds it, against the backend stand-in.
    /// </summary>
    public sealed class ChannelTests : IClassFixture<BackendFixture>
    {
        /// <summary>
        /// One backend is shared by every test in the class, so tests tell their own entries apart
        /// by unique names from NewName.
        /// </summary>
        private readonly BackendFixture _backend;

        public ChannelTests(BackendFixture backend)
        {
            _backend = backend;
        }

        [Fact]
        public async Task SettingsAreReadBackByANewChannelOverTheSameStore()
        {
            var location = NewName();
            var dns = new[] { NetworkSecurityManager.DnsProtectionSettingKey };
            // The originals are captured so the second channel can restore them; the store
            // outlives the test run.
            GeneralSettingsData general = null;
            NetworkSettingsData network = null;
            bool gdpr = false;
            object dnsProtection = null;
            await With(async c =>
            {
                (general, network, gdpr) = (c.GetGeneralSettings(), c.GetNetworkSettings(), await c.GetGdprPolicyAccepted());
                dnsProtection = (await c.GetUserSettings(dns))[0].DeviceValue;
                c.SetGeneralSettings(new GeneralSettingsData { RunOnWindowsLaunch = false, PreventIPLeak = true, CurrentVpnLocationName = location });
                c.SetNetworkSettings(new NetworkSettingsData { AutoOn = new NetworkTrigger { UnsafeWifiHotspots = true } });
                // Flips the current value, so reading it back proves that the write took effect.
                await c.AcceptGdprPolicy(!gdpr);
                await c.SetUserSettings(new[] { new KeyedValueMetadata { Key = dns[0], Value = false } });

                var samples = c.GetAdvancedConfiguration().Single(p => p.Name == nameof(ServiceSettings.NetworkQualitySamples));
                var kept = ServiceSettings.Default.NetworkQualitySamples;
                // Both setters must take effect on ServiceSettings.Default at once; the second one
                // puts the original value back.
                await c.SetConfigurableProperties(new[] { new ConfigurablePropertyMetadata { Scope = samples.Scope, Name = samples.Name, Value = kept + 1 } });
                Assert.Equal(kept + 1, ServiceSettings.Default.NetworkQualitySamples);
                c.UpdateAdvancedConfiguration(new[] { new ConfigurablePropertyMetadata { Scope = samples.Scope, Name = samples.Name, Value = kept } });
                Assert.Equal(kept, ServiceSettings.Default.NetworkQualitySamples);
            });

            await With(async c =>
            {
                // The new channel loads its cache from the store before reading anything.
                await c.PreloadCache();
                var read = c.GetGeneralSettings();
                Assert.Equal((location, false, true), (read.CurrentVpnLocationName, read.RunOnWindowsLaunch, read.PreventIPLeak));
                Assert.True(c.GetNetworkSettings().AutoOn.UnsafeWifiHotspots);
                Assert.Equal(!gdpr, await c.GetGdprPolicyAccepted());
                Assert.Equal(false, (await c.GetUserSettings(dns))[0].DeviceValue);
                Assert.Equal(false, c.GetUserSettingsMetadata().Single(s => s.Key == dns[0]).Value);

                // Restores the values captured at the start.
                c.SetGeneralSettings(general);
                c.SetNetworkSettings(network);
                await c.AcceptGdprPolicy(gdpr);
                await c.SetUserSettings(new[] { new KeyedValueMetadata { Key = dns[0], Value = dnsProtection } });
            });
        }

        [Fact]
        public async Task HelpAndFeedbackReachTheBackend()
        {
            var subject = NewName();
            await With(async c =>
            {
                Assert.Contains("Erste Schritte", (await c.GetHelpSections("de")).Select(s => s.Name));
                Assert.Equal(new long[] { 21 }, (await c.GetArticlesBy(2, "en")).Select(a => a.Id));
                var vote = await c.SetArticleVote(new Vote { ArticleId = 12, Value = -1 });
                var ticket = await c.SubmitTicketRequest(new TicketRequest { Email = "test@example.org", Subject = subject, Description = "Cannot connect." });
                var review = await c.SubmitReview(new Review { Rating = 4, Comment = subject });
                Assert.True(review.Accepted);

                // The first contract's forms of the same operations go their own ways to the backend.
                Assert.Equal(2, (await c.GetSections("en")).Length);
                Assert.Equal(new long[] { 11, 12 }, (await c.GetArticles(1, "en")).Select(a => a.Id));
                await c.CreateVote(new Vote { ArticleId = 11, Value = 1 });
                await c.CreateTicketRequest(new TicketRequest { Subject = subject + "-old" });
                await c.SubmitRating(new Review { Rating = 5, Comment = subject + "-old" });

                var state = State();
                Assert.Contains(state["Votes"], v => (long)v["Id"] == vote.Id && (int)v["Value"] == -1);
                Assert.Contains(state["Votes"], v => (long)v["ArticleId"] == 11);
                Assert.Contains(state["Tickets"], t => (long)t["Id"] == ticket.Id && (string)t["Subject"] == subject);
                Assert.Contains(state["Tickets"], t => (string)t["Subject"] == subject + "-old");
                Assert.Contains(state["Reviews"], r => (long)r["Id"] == review.Id && (string)r["Comment"] == subject);
                Assert.Contains(state["Reviews"], r => (string)r["Comment"] == subject + "-old");
            });
        }

        [Fact]
        public async Task VirtualAndQuickLocations()
        {
            await With(async c =>
            {
                // The stand-in offers auto, us and the paid de-berlin and jp-tokyo; this device pays for nothing.
                var all = await c.GetVirtualLocations();
                Assert.Contains("de-berlin", all);
                Assert.Equal(new[] { "auto", "us" }, await c.GetAvailableVirtualLocations());
                await c.PreselectVirtualLocation("jp-tokyo");
                // Once a location is preselected, it is the only one offered as available; null
                // clears the preselection.
                Assert.Equal(new[] { "jp-tokyo" }, await c.GetAvailableVirtualLocations());
                await c.PreselectVirtualLocation(null);

                var kept = await c.GetVirtualLocation();
                // A location other than the current one, so the change shows; the original is set
                // back afterwards.
                var chosen = all.First(l => l != kept);
                await c.SetVirtualLocation(chosen);
                Assert.Equal(chosen, await c.GetVirtualLocation());
                await c.SetVirtualLocation(kept);

                Assert.True(await c.UpdateQuickLocations("de-berlin"));
                Assert.Equal("de-berlin", (string)State()["Devices"][c.GetDeviceHash()]["QuickLocations"][0]);
                Assert.Contains("de-berlin", await c.GetQuickLocations());
                Assert.True(await c.ChooseQuickConnect("de-berlin"));
                // An unknown location gives false, not a fault.
                Assert.False(await c.ChooseQuickConnect("nowhere"));
                Assert.Equal("de-berlin", await c.GetQuickConnectLocation());

                // 100 less the load of the device's location at the backend (auto, 35).
                Assert.Equal(65.0, await c.GetServerLoad());
            });
        }

        [Fact]
        public async Task SignInAndSignOut()
        {
            var login = NewName();
            await With(async c =>
            {
                var signedIn = await c.InternalSignIn(new SignInInfo { Login = login, Password = "secret" });
                Assert.False(signedIn.IsAnonymous);
                Assert.Equal(login, (string)State()["Devices"][c.GetDeviceHash()]["Login"]);

                _backend.Post("TestApi/SetPremium", new JObject { ["login"] = login, ["days"] = 30 }.ToString());
                var paid = await c.QuerySubscription(true);
                Assert.Equal((signedIn.AccountNumber, SubscriptionState.Valid), (paid.AccountNumber, paid.Status));

                Assert.True((await c.InternalSignOut()).IsAnonymous);
                Assert.Null((string)State()["Devices"][c.GetDeviceHash()]["Login"]);
            });
        }

        [Fact]
        public async Task PaymentIsAnsweredUnpaid()
        {
            var token = NewName();
            await With(async c =>
            {
                var plan = (await c.QuerySubscriptionConfigurationAsync(true)).Plans.First().Id;
                var receipt = await c.SubmitPaymentAsync(plan, new PaymentDetails { Method = "card", Token = token });
                Assert.Equal((plan, false), (receipt.Plan, receipt.Paid));
                Assert.False((await c.SubmitPayment(plan, new PaymentDetails { Token = token })).Paid);
                Assert.False((await c.SubmitUpsellDecisionAsync(new UpsellProduct { Id = token, Plan = plan }, true)).Paid);
                // Both SubmitPaymentAsync and SubmitPayment recorded a purchase with this token.
                // The ?. operators skip purchases that carry no payment details.
                Assert.Equal(2, State()["Purchases"].Count(p => (string)p["Payment"]?["details"]?["Token"] == token));
                Assert.Contains(State()["Purchases"], p => (string)p["UpsellDecision"]?["product"]?["Id"] == token);
                Assert.NotEqual(SubscriptionState.Valid, (await c.QuerySubscription(true)).Status);
                Assert.Equal(7.0, (await c.QueryTrialwareStatusAsync()).Threshold);
            });
        }

        [Fact]
        public async Task PaidOnlyOffersTheGracePeriodBannerForARunOutPackageAndNotForNone()
        {
            // Paid-only is read from this key. It is reset in finally so the tests that follow do
            // not run paid-only.
            var store = new RegistryDataContainer("REGISTRY_ROOT_PATH").Open(nameof(ManagementChannelImpl));
            store.TryWrite("VPN_PAID_ONLY", true);
            try
            {
                await With(async c =>
                {
                    // Takes any requests that are already waiting, so the checks below see only
                    // new ones.
                    await Waiting(c);
                    // A new account has no package, as TestApi/SetPremium with days = 0 leaves it.
                    var login = NewName();
                    await c.InternalSignIn(new SignInInfo { Login = login, Password = "secret" });
                    Assert.DoesNotContain(UpsellRequest.GracePeriodBannerNotification, await Waiting(c));

                    // A negative day count leaves the account with a package that has run out.
                    _backend.Post("TestApi/SetPremium", new JObject { ["login"] = login, ["days"] = -1 }.ToString());
                    await c.QuerySubscription(true);
                    Assert.Contains(UpsellRequest.GracePeriodBannerNotification, await Waiting(c));
                    await c.InternalSignOut();
                });
            }
            finally
            {
                store.TryWrite("VPN_PAID_ONLY", false);
            }
        }

        [Fact]
        public async Task ConnectToAnUnknownLocationFaultsAndKeepsTheLocation()
        {
            await With(async c =>
            {
                var kept = c.GetGeneralSettings().CurrentVpnLocationName;
                // An unknown location faults, and the current location stays as it was.
                await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => c.ConnectVpnTo("nowhere", ConnectionReason.User));
                Assert.Equal(kept, c.GetGeneralSettings().CurrentVpnLocationName);
            });
        }

        [Fact]
        public async Task HeartbeatVersionDeviceHashAndServiceState()
        {
            await With(async c =>
            {
                Assert.True(await c.CheckHeartbeat(true));

                // The service runs from the install folder, where dalnono_main.exe answers "info".
                var directory = Environment.CurrentDirectory;
                // The current directory belongs to the whole process, so it is restored in
                // finally.
                Environment.CurrentDirectory = BackendFixture.InstallDirectory;
                try
                {
                    Assert.Equal(c.GetVersion(), await c.GetVersionStringAsync());
                }
                finally
                {
                    Environment.CurrentDirectory = directory;
                }

                Assert.Matches(@"^\d+(\.\d+)+$", c.GetVersion());
                var hash = c.GetDeviceHash();
                await c.GetQuickLocations();
                Assert.NotNull(State()["Devices"][hash]);

                var states = c.QueryServiceState(new[] { QueryStatesServiceKeys.HeartbeatStatusKey, QueryStatesServiceKeys.ConnectionStatusKey });
                // The states come back in the order of the keys asked for.
                Assert.Equal("Disconnected", states[0].Metadata["State"]);
                Assert.Equal(hash, states[1].Metadata["UserId"]);
            });
        }

        [Fact]
        public async Task TrackedAndInstallerEventsReachTheBackend()
        {
            var name = NewName();
            // The service reads this file from the product's Temp folder under
            // CommonApplicationData and deletes it afterwards. Its second line carries no event
            // name, so only one installed event is expected.
            var installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                typeof(ManagementChannelImpl).Assembly.GetProductName(), "Temp", "installer.json");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            File.WriteAllLines(installer, new[] { "{\"event\":\"" + name + "-installed\",\"properties\":{\"step\":\"done\"}}", "{\"properties\":{}}" });

            await With(async c =>
            {
                await Until(() => !File.Exists(installer));
                // Switches to fr and back; tracked events carry the last language set, en.
                await c.UpdateCurrentLocalization("fr");
                await c.UpdateCurrentLocalization("en");
                // The plan sent with AccountSigned is not sent in an event of that name; it shows
                // up in the properties of later events, as checked below.
                await c.TrackEvent(EventNames.AccountSigned, "{\"plan\":\"" + name + "\"}");
                await c.TrackEvent(name, "{\"clicks\":3}");

                // Sent in the background: the channel stays up until they have arrived.
                await Until(() => Events(name).Any() && Events(name + "-installed").Any());
            });

            // Checked after the channel has been disposed, once the events have arrived.
            var tracked = Events(name).Single()["properties"];
            Assert.Equal((3, name, "en"), ((int)tracked["clicks"], (string)tracked["plan"], (string)tracked["language"]));
            Assert.DoesNotContain(Events(EventNames.AccountSigned), e => (string)e["properties"]?["plan"] == name);
            Assert.Equal("done", (string)Events(name + "-installed").Single()["properties"]["step"]);
        }

        [Fact]
        public async Task FailureComesBackAsGenericOperationFaultNamingTheOperation()
        {
            await With(async c =>
            {
                // An empty password faults, and the fault names the operation.
                var signIn = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => c.InternalSignIn(new SignInInfo { Login = NewName(), Password = "" }));
                Assert.Equal(nameof(IManagementChannel.InternalSignIn), signIn.Detail.Operation);
                Assert.Contains("must not be empty", signIn.Detail.Problem);

                var vote = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => c.SetArticleVote(null));
                Assert.Equal(nameof(IManagementChannel.SetArticleVote), vote.Detail.Operation);

                var settings = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => c.SetUserSettings(null));
                Assert.Equal(nameof(IManagementChannel.SetUserSettings), settings.Detail.Operation);
            });
        }

        [Fact]
        public async Task SecondSignInWhileOneRunsIsRefused()
        {
            await With(async c =>
            {
                // Not awaited yet, so the second sign-in starts while the first is still running.
                var first = c.InternalSignIn(new SignInInfo { Login = NewName(), Password = "secret" });
                var second = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => c.InternalSignIn(new SignInInfo { Login = NewName(), Password = "secret" }));
                Assert.Equal(nameof(IManagementChannel.InternalSignIn), second.Detail.Operation);
                Assert.False((await first).IsAnonymous);

                // Once the first has ended, a sign-in runs again.
                Assert.False((await c.InternalSignIn(new SignInInfo { Login = NewName(), Password = "secret" })).IsAnonymous);
                await c.InternalSignOut();
            });
        }

        /// <summary>
        /// Through the real host: a client subscribes and dies, and the next broadcast drops it; connecting,
        /// connecting to a location and disconnecting send their state events to a live subscribed client.
        /// </summary>
        [Fact]
        public async Task OverTheHostADeadClientIsDroppedAndConnectionEventsReachTheSubscribedOne()
        {
            // The real host: Bootstrap, then Start. It is stopped in finally, with 10 s allowed.
            var app = new ServiceApplication();
            app.Bootstrap();
            await app.Start();
            var dead = new ChannelClient();
            ChannelClient live = null;
            try
            {
                dead.Channel.SubscribeToEvents();
                // Subscribing turns network change reporting on.
                Assert.True(NetworkChangeReporting());
                // Aborted without unsubscribing, so reporting stays on until a broadcast finds the
                // client gone.
                dead.Abort();

                // (Under Mono, the first call of the later of two new clients hangs.)
                live = new ChannelClient();
                // The sign-in causes a broadcast, which drops the dead client and turns reporting
                // off.
                live.Channel.InternalSignIn(new SignInInfo { Login = NewName(), Password = "secret" });
                await Until(() => !NetworkChangeReporting());

                live.Channel.SubscribeToEvents();
                live.Channel.ConnectVpn(ConnectionReason.User);
                live.Channel.ConnectVpnTo("us", ConnectionReason.User);
                var location = live.Channel.QueryServiceState(new[] { QueryStatesServiceKeys.CurrentVirtualLocationStatusKey });
                Assert.Equal("us", location[0].Metadata["CurrentCountryCode"]);
                live.Channel.DisconnectVpn(ConnectionReason.User);
                live.Channel.InternalSignOut();

                await Until(() => live.Events.Contains("NetworkDisconnected"));
                // The exact order: one Connecting/Connected pair for each of the two connect
                // calls, then the disconnect sequence.
                Assert.Equal(
                    new[] { "Connecting", "Connected", "Connecting", "Connected", "NetworkEstablished", "NetworkDisconnecting", "Disconnecting", "Disconnected", "NetworkDisconnected" },
                    live.Events);

                Assert.True(NetworkChangeReporting());
                live.Channel.UnsubscribeFromEvents();
                // Reporting goes off when the last subscriber leaves.
                Assert.False(NetworkChangeReporting());
            }
            finally
            {
                live?.Abort();
                await app.Stop(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// On only while a client is subscribed (and this machine is not paid-only).
        /// </summary>
        private static bool NetworkChangeReporting() => ServiceRegistry.Instance.GetInstance<INetworkChangePropertiesProvider>().IsEnabled;

        private static async Task With(Func<IManagementChannel, Task> body)
        {
            // The channel is built directly and always disposed, even when the body throws.
            var channel = new ManagementChannelImpl(new ChannelEventsBehavior());
            try
            {
                await body(channel);
            }
            finally
            {
                await channel.DisposeAsync();
            }
        }

        /// <summary>
        /// Takes every upsell request that waits for the UI.
        /// </summary>
        private static async Task<UpsellRequest[]> Waiting(IManagementChannel channel)
        {
            var taken = new System.Collections.Generic.List<UpsellRequest>();
            // Each request is confirmed, and the loop stops once GetUpsellRequest returns None.
            for (var request = await channel.GetUpsellRequest(); request != UpsellRequest.None; request = await channel.GetUpsellRequest())
            {
                taken.Add(request);
                await channel.ConfirmUpsellRequest(request);
            }

            return taken.ToArray();
        }

        private static async Task Until(Func<bool> condition)
        {
            // Up to 100 polls, 100 ms apart (about 10 s). The final assert makes a timeout fail
            // the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// The first 12 hex digits of a new GUID: unique enough to keep entries in the shared
        /// backend apart.
        /// </summary>
        private static string NewName() => "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);

        private JObject State() => JObject.Parse(_backend.Post("TestApi/State", "{}"));

        private JToken[] Events(string name) => State()["Events"].Select(e => e["Event"]).Where(e => (string)e["eventName"] == name).ToArray();
    }
}
