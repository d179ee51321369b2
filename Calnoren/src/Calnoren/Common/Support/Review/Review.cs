using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Calnoren.Common.Support.Review
{
    /// <summary>
    /// The user's rating (1 to 5) with an optional comment.
    /// </summary>
    [DataContract]
    public class Review
    {
        [DataMember]
        public int Rating { get; set; }

        [DataMember]
        public string Comment { get; set; }
    }

    /// <summary>
    /// The backend's answer to a review.
    /// </summary>
    [DataContract]
    public class SubmitReviewResponse
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public bool Accepted { get; set; }
    }

    /// <summary>
    /// Takes the user's reviews.
    /// </summary>
    public interface IReviewService
    {
        Task<SubmitReviewResponse> SubmitReview(Review review);
    }
}
