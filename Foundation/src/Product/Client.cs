namespace Foundation.Product
{
    /// <summary>
    /// Quirk keys of the client product.
    /// </summary>
    public static class Client
    {
        /// <summary>
        /// The quirk that forces debug logging in the service.
        /// </summary>
        public const string dalnono_win_srv = "dalnono_win_srv";
    }
}
