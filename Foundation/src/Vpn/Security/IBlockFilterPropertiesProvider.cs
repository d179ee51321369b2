namespace Foundation.Vpn.Security
{
    /// <summary>
    /// The inputs of the block filter, which stops traffic outside the tunnel.
    /// </summary>
    public interface IBlockFilterPropertiesProvider
    {
        /// <summary>
        /// Whether the filter is switched on.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Whether the tunnel was up, so that its loss must not let traffic out.
        /// </summary>
        bool WasConnected { get; set; }
    }
}
