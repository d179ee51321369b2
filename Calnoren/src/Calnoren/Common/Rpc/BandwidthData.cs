using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// Bytes received and transmitted through the tunnel in the current session.
    /// </summary>
    [DataContract]
    public sealed class BandwidthData
    {
        [DataMember]
        public long RX { get; set; }

        [DataMember]
        public long TX { get; set; }
    }

    /// <summary>
    /// The account's bandwidth status, passed from the bandwidth service to the clients.
    /// </summary>
    [DataContract]
    public sealed class BandwidthStatus
    {
    }

    /// <summary>
    /// An event of the bandwidth service, passed to the clients.
    /// </summary>
    [DataContract]
    public sealed class BandwidthEvent
    {
    }

    /// <summary>
    /// Traffic figures of a user, passed from the bandwidth service to the clients.
    /// </summary>
    [DataContract]
    public sealed class UserTrafficStatistics
    {
    }
}
