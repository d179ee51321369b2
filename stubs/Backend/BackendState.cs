// Stand-in for the product's backend servers: what they keep (accounts and sign-ins, each device's locations and
// survey status, votes, tickets, reviews, purchases, tracked events) and how they answer, from that and from the
// data file. Sign-in takes any non-empty login and password; billing answers every payment and upsell decision
// unpaid, and only the test call TestApi/SetPremium changes an account's subscription.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// The backend's state and its answer to each call.
    /// </summary>
    internal sealed class BackendState
    {
        private const int QuickLocationsKept = 5;

        private readonly object _lock = new object();
        private readonly JObject _data;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        private readonly List<JToken> _votes = new List<JToken>();
        private readonly List<JToken> _tickets = new List<JToken>();
        private readonly List<JToken> _reviews = new List<JToken>();
        private readonly List<JToken> _purchases = new List<JToken>();
        private readonly List<JToken> _events = new List<JToken>();
        private long _lastId;

        public BackendState(JObject data)
        {
            _data = data;
        }

        public object Call(string path, string deviceHash, JObject args)
        {
            lock (_lock)
            {
                if (!_devices.TryGetValue(deviceHash, out var device))
                {
                    _devices[deviceHash] = device = new Device();
                }

                switch (path)
                {
                    case "AuthApi/SignIn":
                        var login = (string)args["login"];
                        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty((string)args["password"]))
                        {
                            throw new BackendError(401, "Login and password must not be empty.");
                        }

                        device.Login = AccountOf(login).Login;
                        return Subscription(device);
                    case "AuthApi/SignOut":
                        device.Login = null;
                        return Subscription(device);
                    case "AuthApi/QuerySubscription":
                        return Subscription(device);

                    case "PremiumApi/GetAvailableVirtualLocations":
                        return Locations().Where(l => !(bool)l["Premium"] || IsPaid(device)).Select(l => (string)l["Code"]);
                    case "PremiumApi/SetVirtualLocation":
                        var location = Location((string)args["location"]);
                        if ((bool)location["Premium"] && !IsPaid(device))
                        {
                            throw new BackendError(403, "The location " + location["Code"] + " needs a paid subscription.");
                        }

                        device.VirtualLocation = (string)location["Code"];
                        return null;
                    case "PremiumApi/GetQuickLocations":
                        return device.QuickLocations;
                    case "PremiumApi/UpdateQuickLocations":
                        var quickLocation = (string)Location((string)args["quickLocation"])["Code"];
                        device.QuickLocations.Remove(quickLocation);
                        device.QuickLocations.Insert(0, quickLocation);
                        device.QuickLocations = device.QuickLocations.Take(QuickLocationsKept).ToList();
                        return null;
                    case "PremiumApi/GetTrialwareStatus":
                        return new { FailoverDays = (double)_data["TrialFailoverDays"] };
                    case "PremiumApi/UpdateSurveyMonkeyStatus":
                        device.SurveyCompleted = true;
                        return null;
                    case "PremiumApi/QuerySubscriptionConfiguration":
                        return _data["SubscriptionConfiguration"];
                    case "PremiumApi/SubmitPayment":
                        _purchases.Add(new JObject { ["Device"] = deviceHash, ["Payment"] = args });
                        return new { Plan = (string)args["plan"], Paid = false, Message = "Billing is not available: nothing was charged." };
                    case "PremiumApi/SubmitUpsellDecision":
                        _purchases.Add(new JObject { ["Device"] = deviceHash, ["UpsellDecision"] = args });
                        return new { Plan = (string)args["product"]?["Plan"], Paid = false, Message = "Billing is not available: nothing was charged." };

                    case "SupportApi/GetSections":
                        return Localized("Sections", (string)args["locale"]);
                    case "SupportApi/GetArticles":
                        return Localized("Articles", (string)args["locale"]).Where(a => (long)a["SectionId"] == (long)args["sectionId"]);
                    case "SupportApi/CreateVote":
                        return Keep(_votes, args["vote"]);
                    case "SupportApi/CreateTicketRequest":
                        return Keep(_tickets, args["ticketRequest"]);
                    case "ReviewApi/SubmitReview":
                        var rating = (int?)args["review"]?["Rating"] ?? 0;
                        if (rating < 1 || rating > 5)
                        {
                            throw new BackendError(400, "A rating is from 1 to 5.");
                        }

                        return new { Id = (long)Keep(_reviews, args["review"])["Id"], Accepted = true };

                    case "VpnApi/GetLocationLoad":
                        if ((Guid?)args["locationId"]?["Value"] != Guid.Empty)
                        {
                            throw new BackendError(404, "Only the device's chosen location (the empty id) is known.");
                        }

                        return new { Load = (double)Location(device.VirtualLocation)["Load"] };

                    case "DiscoveryApi/QueryVirtualLocations":
                        return Locations().Select(l => new { Code = (string)l["Code"] });
                    case "DiscoveryApi/QueryUpdateInfo":
                        return _data["Update"];
                    case "DiscoveryApi/QueryGprSettings":
                        return _data["GprSettings"];
                    case "DiscoveryApi/QueryTrackingSettings":
                        return _data["TrackingSettings"];

                    case "TrackingApi/Track":
                        _events.Add(new JObject { ["Device"] = deviceHash, ["Time"] = DateTime.UtcNow, ["Event"] = args });
                        return null;

                    case "NotificationApi/QueryMarketingMessage":
                        return _data["MarketingMessages"];
                    case "NotificationApi/QueryNotificationMetadata":
                        return _data["Notifications"];

                    case "TestApi/SetPremium":
                        var days = (double)args["days"];
                        AccountOf((string)args["login"]).PremiumUntil = days == 0 ? (DateTime?)null : DateTime.UtcNow.AddDays(days);
                        return null;
                    case "TestApi/State":
                        return new { Accounts = _accounts.Values, Devices = _devices, Votes = _votes, Tickets = _tickets, Reviews = _reviews, Purchases = _purchases, Events = _events };

                    default:
                        throw new BackendError(404, "Unknown call " + path + ".");
                }
            }
        }

        private Account AccountOf(string login)
        {
            if (string.IsNullOrEmpty(login))
            {
                throw new BackendError(400, "No login given.");
            }

            if (!_accounts.TryGetValue(login, out var account))
            {
                _accounts[login] = account = new Account { Login = login, Number = (1000001 + _accounts.Count).ToString() };
            }

            return account;
        }

        private bool IsPaid(Device device) => device.Login != null && _accounts[device.Login].PremiumUntil > DateTime.UtcNow;

        /// <summary>
        /// Valid (with the premium package) while paid, expired after, none when never paid or signed out.
        /// </summary>
        private object Subscription(Device device)
        {
            var account = device.Login == null ? null : _accounts[device.Login];
            var until = account?.PremiumUntil;
            var paid = until > DateTime.UtcNow;
            return new
            {
                AccountNumber = account?.Number,
                Status = until == null ? "None" : paid ? "Valid" : "Expired",
                Type = until == null ? "Free" : paid ? "Premium" : "Expired",
                Duration = paid ? (int)Math.Ceiling((until.Value - DateTime.UtcNow).TotalDays) : 0,
                Packages = until == null ? new object[0] : new object[] { new { Id = "Premium", ExpiresAt = until.Value } }
            };
        }

        private IEnumerable<JToken> Locations() => _data["Locations"] ?? new JArray();

        private JToken Location(string code)
        {
            return Locations().FirstOrDefault(l => string.Equals((string)l["Code"], code, StringComparison.OrdinalIgnoreCase))
                ?? throw new BackendError(400, "Unknown location " + code + ".");
        }

        /// <summary>
        /// The data file's entry for the locale, else for its language, else for English.
        /// </summary>
        private IEnumerable<JToken> Localized(string key, string locale)
        {
            var byLocale = (JObject)_data[key] ?? new JObject();
            var language = (locale ?? string.Empty).Split('-', '_')[0];
            return byLocale[locale ?? string.Empty] ?? byLocale[language] ?? byLocale["en"] ?? new JArray();
        }

        private JToken Keep(List<JToken> list, JToken item)
        {
            if (!(item is JObject kept))
            {
                throw new BackendError(400, "Nothing was sent.");
            }

            kept["Id"] = ++_lastId;
            list.Add(kept);
            return kept;
        }

        private sealed class Account
        {
            public string Login { get; set; }

            public string Number { get; set; }

            public DateTime? PremiumUntil { get; set; }
        }

        private sealed class Device
        {
            public string Login { get; set; }

            public string VirtualLocation { get; set; } = "auto";

            public List<string> QuickLocations { get; set; } = new List<string>();

            public bool SurveyCompleted { get; set; }
        }
    }
}
