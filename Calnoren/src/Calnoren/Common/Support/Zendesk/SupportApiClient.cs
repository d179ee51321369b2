using System.Threading.Tasks;
using Foundation.Common.Rpc;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>
    /// The backend's help centre and ticket desk.
    /// </summary>
    public class SupportApiClient : ApiClient, ISupportChannel, IHelpService, ITicketService
    {
        public SupportApiClient(ConnectionOptions options)
            : base(options, "SupportApi")
        {
        }

        /// <summary>
        /// Parameters go as members of an anonymous object, named as the parameters are.
        /// </summary>
        public Task<Section[]> GetSections(string locale) => CallAsync<Section[]>(new { locale });

        public Task<Article[]> GetArticles(long sectionId, string locale) => CallAsync<Article[]>(new { sectionId, locale });

        public Task<Vote> CreateVote(Vote vote) => CallAsync<Vote>(new { vote });

        public Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest) => CallAsync<TicketRequest>(new { ticketRequest });

        /// <summary>
        /// This is an explicit implementation, reachable only through IHelpService, and it sends
        /// the same request as CreateVote.
        /// </summary>
        Task<Vote> IHelpService.ArticleVote(Vote vote) => CreateVote(vote);

        /// <summary>
        /// Explicit like ArticleVote; it sends the same request as GetArticles.
        /// </summary>
        Task<Article[]> IHelpService.GetArticlesBy(long sectionId, string locale) => GetArticles(sectionId, locale);
    }
}
