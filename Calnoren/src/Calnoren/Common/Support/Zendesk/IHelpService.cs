using System.Threading.Tasks;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>
    /// The help centre: sections and articles by locale, and article votes.
    /// </summary>
    public interface IHelpService
    {
        Task<Section[]> GetSections(string locale);

        Task<Vote> ArticleVote(Vote vote);

        Task<Article[]> GetArticlesBy(long sectionId, string locale);
    }

    /// <summary>
    /// Files support tickets.
    /// </summary>
    public interface ITicketService
    {
        Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest);
    }
}
