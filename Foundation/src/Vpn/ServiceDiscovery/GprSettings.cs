namespace Foundation.Vpn.ServiceDiscovery
{
    /// <summary>
    /// Where the backend is reached: directly, or through the bypass endpoints.
    /// </summary>
    public class GprSettings
    {
        public GprEndpoints Endpoints { get; set; }
    }

    /// <summary>
    /// The GPR endpoint addresses.
    /// </summary>
    public class GprEndpoints
    {
        public string[] Bypass { get; set; }

        public string[] Direct { get; set; }
    }

    /// <summary>
    /// Whether events are tracked.
    /// </summary>
    public class TrackingSettings
    {
        public bool Enabled { get; set; }
    }
}
