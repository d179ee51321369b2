using System;
using System.Diagnostics;

namespace Foundation.Common
{
    /// <summary>
    /// A stopwatch that allocates nothing: it keeps only its start timestamp.
    /// </summary>
    public readonly struct ValueStopwatch
    {
        /// <summary>
        /// Converts timestamp units to TimeSpan ticks: a Frequency of 10,000,000 gives 1.0, and
        /// 3,000,000 gives about 3.33.
        /// </summary>
        private static readonly double TicksPerTimestamp = (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency;

        private readonly long _startTimestamp;

        private ValueStopwatch(long startTimestamp)
        {
            _startTimestamp = startTimestamp;
        }

        public static ValueStopwatch StartNew() => new ValueStopwatch(Stopwatch.GetTimestamp());

        /// <summary>
        /// Only meaningful for a stopwatch from StartNew; default has start 0.
        /// </summary>
        public TimeSpan Elapsed => new TimeSpan((long)((Stopwatch.GetTimestamp() - _startTimestamp) * TicksPerTimestamp));
    }
}
