using System;

namespace Foundation.Common.Data.Declarative
{
    /// <summary>
    /// Fixes the name under which a property of a data contract is reported.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyMetadataAttribute : Attribute
    {
        public PropertyMetadataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
