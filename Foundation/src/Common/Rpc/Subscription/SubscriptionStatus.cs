using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Foundation.Common.Rpc.Subscription
{
    /// <summary>
    /// The subscription of the device's account, as the backend last answered it.
    /// </summary>
    [DataContract]
    public class SubscriptionStatus
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

        public static SubscriptionStatus Undefined => new SubscriptionStatus();

        /// <summary>
        /// Equal when every data member is.
        /// </summary>
        public static IEqualityComparer<SubscriptionStatus> DataContractComparer { get; } = new KeyComparer(JsonConvert.SerializeObject);

        /// <summary>
        /// Equal when the same account is enabled for the same things; the times of the answers do not count.
        /// </summary>
        public static IEqualityComparer<SubscriptionStatus> EnablementsComparer { get; } = new KeyComparer(s =>
            $"{s.AccountNumber}|{s.Status}|{s.Type}|{string.Join(",", s.Packages.Where(p => !p.HasExpired).Select(p => p.Id))}");

        /// <summary>
        /// Null when no account is signed in.
        /// </summary>
        [DataMember]
        public string AccountNumber { get; set; }

        [DataMember]
        public SubscriptionState Status { get; set; }

        [DataMember]
        public SubscriptionType Type { get; set; }

        /// <summary>
        /// Days left of the subscription.
        /// </summary>
        [DataMember]
        public int Duration { get; set; }

        [DataMember]
        public SubscriptionPackage[] Packages { get; set; } = new SubscriptionPackage[0];

        /// <summary>
        /// When the backend answered (UTC).
        /// </summary>
        [DataMember]
        public DateTime Retrieved { get; set; }

        public bool IsAnonymous => string.IsNullOrEmpty(AccountNumber);

        /// <summary>
        /// True when the status was never answered or is older than an hour.
        /// </summary>
        public bool ShouldUpdateDataContract => Status == SubscriptionState.Undefined || DateTime.UtcNow - Retrieved > Lifetime;

        public SubscriptionPackage FindPackage(PackageId id) => Packages?.FirstOrDefault(p => p.Id == id);

        public override string ToString() => $"{Status} {Type} ({(IsAnonymous ? "anonymous" : AccountNumber)}, {Duration} days)";

        private sealed class KeyComparer : IEqualityComparer<SubscriptionStatus>
        {
            private readonly Func<SubscriptionStatus, string> _key;

            public KeyComparer(Func<SubscriptionStatus, string> key)
            {
                _key = key;
            }

            public bool Equals(SubscriptionStatus x, SubscriptionStatus y)
                => ReferenceEquals(x, y) || (x != null && y != null && _key(x) == _key(y));

            public int GetHashCode(SubscriptionStatus obj) => obj == null ? 0 : _key(obj).GetHashCode();
        }
    }

    /// <summary>
    /// A part of a subscription that the account paid for, until it expires.
    /// </summary>
    [DataContract]
    public class SubscriptionPackage
    {
        [DataMember]
        public PackageId Id { get; set; }

        [DataMember]
        public DateTime ExpiresAt { get; set; }

        public bool HasExpired => ExpiresAt <= DateTime.UtcNow;
    }

    /// <summary>
    /// Whether the account holds a paid subscription.
    /// </summary>
    public enum SubscriptionState
    {
        Undefined,
        None,
        Valid,
        Expired
    }

    /// <summary>
    /// The kind of the account's subscription.
    /// </summary>
    public enum SubscriptionType
    {
        Undefined,
        Free,
        Trial,
        Premium,
        Expired
    }

    /// <summary>
    /// The packages a subscription can hold.
    /// </summary>
    public enum PackageId
    {
        Premium = 1
    }

    /// <summary>
    /// Limits of the upsell offers.
    /// </summary>
    public static class UpsellConstants
    {
        /// <summary>
        /// A trial with fewer days left than this is offered the upgrade.
        /// </summary>
        public const int LowDaysThreshold = 3;
    }
}
