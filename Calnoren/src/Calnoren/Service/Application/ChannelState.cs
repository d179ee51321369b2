using System.Runtime.Serialization;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// The user's traffic figures kept between runs.
    /// </summary>
    [DataContract]
    public sealed class TrafficStatisticsData
    {
        public static readonly TrafficStatisticsData Empty = new TrafficStatisticsData();
    }

    /// <summary>
    /// The state of the product bundle kept between runs.
    /// </summary>
    [DataContract]
    public sealed class BundleState
    {
    }

    /// <summary>
    /// The state of the client application kept between runs.
    /// </summary>
    [DataContract]
    public sealed class ClientState
    {
    }
}
