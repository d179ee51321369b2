using System;
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The trial's status: its usage record, the limit in days and whether it is used up.
    /// </summary>
    [DataContract]
    public sealed class TrialwareStatus
    {
        /// <summary>
        /// The key of the usage record.
        /// </summary>
        public static readonly Guid RecordName = new Guid("5d0f3c1e-2b7a-4c59-9e0d-8a4f6b1c7e23");

        /// <summary>
        /// Metadata key of the trial's first day (yyyyMMdd).
        /// </summary>
        public const string StartDayNameName = "StartDay";

        public const string CurrentDayUsageName = "CurrentDayUsage";

        public const string OverallUsageName = "OverallUsage";

        [DataMember]
        public KeyedValueMetadata Record { get; set; }

        [DataMember]
        public double Threshold { get; set; }

        [DataMember]
        public bool IsLocked { get; set; }
    }
}
