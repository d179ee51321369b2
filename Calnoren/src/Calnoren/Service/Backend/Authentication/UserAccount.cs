namespace Calnoren.Service.Backend.Authentication
{
    /// <summary>
    /// A signed-in account; <see cref="Null"/> when none is.
    /// </summary>
    public sealed class UserAccount
    {
        public static readonly UserAccount Null = new UserAccount(null);

        public UserAccount(string accountNumber)
        {
            AccountNumber = accountNumber;
        }

        public string AccountNumber { get; }
    }
}
