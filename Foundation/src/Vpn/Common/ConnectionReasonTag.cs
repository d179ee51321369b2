namespace Foundation.Vpn.Common
{
    /// <summary>
    /// The reason tags handed to the connection with a connect request.
    /// </summary>
    public static class ConnectionReasonTag
    {
        public const string System = nameof(System);
        public const string User = nameof(User);
        public const string Reconnecting = nameof(Reconnecting);
    }

    /// <summary>
    /// The transport protocol of the tunnel.
    /// </summary>
    public enum VpnTransport
    {
        Tcp,
        Udp,
    }
}
