using System;
using System.Runtime.Serialization;
using Calnoren.Service.Configuration;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// A configurable property of the service sent over the channel; Scope is the full name of its settings class.
    /// </summary>
    [DataContract]
    public sealed class ConfigurablePropertyMetadata
    {
        [DataMember]
        public string Scope { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public object Value { get; set; }

        /// <summary>
        /// The property for the settings store, carrying <see cref="Value"/>; an unknown or missing scope gives a null scope.
        /// </summary>
        public ConfigurableProperty ToBacking()
        {
            return new ConfigurableProperty(Scope == null ? null : Type.GetType(Scope), Name, Value);
        }
    }
}
