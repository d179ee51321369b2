namespace Calnoren.Service.Tracking
{
    /// <summary>
    /// Names of the tracked events that the service treats specially.
    /// </summary>
    internal static class EventNames
    {
        public const string AccountSigned = "account_signed";
    }
}
