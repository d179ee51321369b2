using Foundation.Analytics.Identification;

namespace Foundation.Analytics.ConnectionAnalytics
{
    /// <summary>
    /// What connection analytics reports the device as.
    /// </summary>
    public abstract class ConnectionAnalyticsParametersBase
    {
        public abstract IAnalyticsIdentification Identification { get; }

        public abstract string TrackingId { get; }
    }
}
