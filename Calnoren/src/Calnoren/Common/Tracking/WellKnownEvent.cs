using Foundation.Common.Diagnostics;
using Foundation.Common.Tracking;

namespace Calnoren.Common.Tracking
{
    /// <summary>
    /// Events the service builds before its trackers exist, in the form they are stored in.
    /// </summary>
    internal static class WellKnownEvent
    {
        /// <summary>
        /// The same "app_error" event that tracking sends for <paramref name="info"/> once it is ready.
        /// </summary>
        public static TrackMetadata BuildAppError(ExceptionInfo info) => TrackMetadata.Create(info.CreateAppError());
    }
}
