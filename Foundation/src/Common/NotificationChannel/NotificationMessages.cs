using System.Runtime.Serialization;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// A message of a notification channel, told apart by its id.
    /// </summary>
    [DataContract]
    public abstract class NotificationMessage
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Text { get; set; }
    }

    /// <summary>
    /// A marketing message, with the page it points to.
    /// </summary>
    [DataContract]
    public class MarketingMessage : NotificationMessage
    {
        [DataMember]
        public string Url { get; set; }
    }

    /// <summary>
    /// A notice to the user.
    /// </summary>
    [DataContract]
    public class NotificationMetadata : NotificationMessage
    {
    }
}
