using System.Threading.Tasks;

namespace Foundation.Premium
{
    /// <summary>
    /// The signed-in user's standing.
    /// </summary>
    public interface IUserStatus
    {
        bool IsPremium { get; }

        bool FreeCloudUsed { get; set; }

        /// <summary>
        /// Stores whether the user was found premium.
        /// </summary>
        Task SetPremium(bool premium);
    }
}
