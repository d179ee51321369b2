using System;
using System.Runtime.Serialization;

namespace Foundation.Common.Rpc.Subscription
{
    /// <summary>
    /// The plans the backend offers for purchase.
    /// </summary>
    [DataContract]
    public class SubscriptionConfiguration
    {
        public static SubscriptionConfiguration Undefined => new SubscriptionConfiguration();

        [DataMember]
        public SubscriptionPlan[] Plans { get; set; } = new SubscriptionPlan[0];

        /// <summary>
        /// When the backend answered (UTC); default when it never did.
        /// </summary>
        [DataMember]
        public DateTime Retrieved { get; set; }
    }

    /// <summary>
    /// One plan on offer.
    /// </summary>
    [DataContract]
    public class SubscriptionPlan
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public decimal Price { get; set; }

        [DataMember]
        public string Currency { get; set; }
    }

    /// <summary>
    /// How the user pays.
    /// </summary>
    [DataContract]
    public class PaymentDetails
    {
        [DataMember]
        public string Method { get; set; }

        [DataMember]
        public string Token { get; set; }
    }

    /// <summary>
    /// The product an upsell offer proposes.
    /// </summary>
    [DataContract]
    public class UpsellProduct
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Plan { get; set; }
    }

    /// <summary>
    /// The backend's answer to a payment or an upsell decision.
    /// </summary>
    [DataContract]
    public class PurchaseReceipt
    {
        [DataMember]
        public string Plan { get; set; }

        [DataMember]
        public bool Paid { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
