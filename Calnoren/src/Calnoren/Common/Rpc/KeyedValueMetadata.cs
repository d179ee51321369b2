using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// A keyed value sent over the channel: a setting or service state, or a record of metadata.
    /// </summary>
    [DataContract]
    public sealed class KeyedValueMetadata
    {
        [DataMember]
        public Guid Key { get; set; }

        [DataMember]
        public object Value { get; set; }

        [DataMember]
        public Dictionary<string, string> Metadata { get; set; }

        [DataMember]
        public object SafeValue { get; set; }

        [DataMember]
        public object ProfileValue { get; set; }

        [DataMember]
        public object DeviceValue { get; set; }

        [DataMember]
        public object FirestoreValue { get; set; }

        [DataMember]
        public string FirestoreVariantId { get; set; }

        [DataMember]
        public object RebuildValue { get; set; }

        [DataMember]
        public bool Taint { get; set; }
    }
}
