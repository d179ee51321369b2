namespace Calnoren.Common
{
    /// <summary>
    /// Names of the values the installer writes under the product's registry root.
    /// </summary>
    public static class AppRegistryKeys
    {
        /// <summary>
        /// The installation time, in Unix seconds or milliseconds.
        /// </summary>
        public const string InstallationTime = "InstallationTime";
    }
}
