using System.Threading.Tasks;
using Foundation.Common.Rpc;

namespace Calnoren.Common.Support.Review
{
    /// <summary>
    /// The backend's review intake.
    /// </summary>
    public class ReviewApiClient : ApiClient, IReviewService
    {
        /// <summary>
        /// ReviewApi names this backend API to the base client.
        /// </summary>
        public ReviewApiClient(ConnectionOptions options)
            : base(options, "ReviewApi")
        {
        }

        /// <summary>
        /// Sends the review as a single argument named review.
        /// </summary>
        public Task<SubmitReviewResponse> SubmitReview(Review review) => CallAsync<SubmitReviewResponse>(new { review });
    }
}
