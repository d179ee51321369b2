namespace Foundation.Vpn.Common
{
    /// <summary>
    /// A virtual location the tunnel can be connected to, named by its code
    /// ("&lt;country&gt;" or "&lt;country&gt;-&lt;city&gt;").
    /// </summary>
    public sealed class VpnLocation
    {
        /// <summary>
        /// The location used when none has been chosen: the engine picks the server itself.
        /// </summary>
        public static VpnLocation Default { get; } = new VpnLocation("auto");

        public VpnLocation(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
