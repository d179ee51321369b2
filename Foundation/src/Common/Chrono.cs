using System;

namespace Foundation.Common
{
    /// <summary>
    /// Time conversions.
    /// </summary>
    public static class Chrono
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC; a local or unspecified time is taken as local.
        /// </summary>
        public static long ToUnixTimeSeconds(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();
    }
}
