using System;

namespace Foundation.Common.Atomic
{
    /// <summary>
    /// The identifier of a location; <see cref="Empty"/> names none.
    /// </summary>
    public readonly struct AtomicGuid
    {
        public static readonly AtomicGuid Empty = default;

        public Guid Value { get; }
    }
}
