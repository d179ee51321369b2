using System.Threading.Tasks;
using Calnoren.Common.Support.Zendesk;

namespace Calnoren.Common.Support
{
    /// <summary>
    /// The help centre's sections and article votes.
    /// </summary>
    public interface ISupportChannel
    {
        Task<Section[]> GetSections(string locale);

        Task<Vote> CreateVote(Vote vote);
    }
}
