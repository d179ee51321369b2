namespace Foundation.Premium
{
    /// <summary>
    /// The signed-in user's standing.
    /// </summary>
    public interface IUserStatus
    {
        bool IsPremium { get; }
    }
}
