using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The detail of a failed operation: its name and the message of the failure's root cause.
    /// </summary>
    [DataContract]
    public sealed class GenericOperationFault
    {
        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Problem { get; set; }
    }

    /// <summary>
    /// The detail of an operation that failed for want of an internet connection.
    /// </summary>
    [DataContract]
    public sealed class NoInternetOperationFault
    {
        [DataMember]
        public string Operation { get; set; }
    }
}
