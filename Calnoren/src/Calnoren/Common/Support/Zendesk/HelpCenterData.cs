using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>
    /// A section of the help centre in one locale.
    /// </summary>
    [DataContract]
    public class Section
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Locale { get; set; }
    }

    /// <summary>
    /// A help-centre article.
    /// </summary>
    [DataContract]
    public class Article
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long SectionId { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Body { get; set; }
    }

    /// <summary>
    /// A vote on an article: 1 up, -1 down.
    /// </summary>
    [DataContract]
    public class Vote
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long ArticleId { get; set; }

        [DataMember]
        public int Value { get; set; }
    }

    /// <summary>
    /// A support ticket; the backend answers it with its id.
    /// </summary>
    [DataContract]
    public class TicketRequest
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    /// <summary>
    /// A comment on an article.
    /// </summary>
    [DataContract]
    public class ArticleComment
    {
        [DataMember]
        public long ArticleId { get; set; }

        [DataMember]
        public string Body { get; set; }
    }
}
