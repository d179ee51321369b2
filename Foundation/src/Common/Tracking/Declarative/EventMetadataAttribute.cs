using System;

namespace Foundation.Common.Tracking.Declarative
{
    /// <summary>
    /// Fixes the name under which a meta-event is reported.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class EventMetadataAttribute : Attribute
    {
        public EventMetadataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
