using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// A step of the tunnel's connection reported to the clients, with why it failed if it did.
    /// </summary>
    [DataContract]
    public sealed class NetworkEventArgs
    {
        [DataMember]
        public NetworkEvent Event { get; set; }

        [DataMember]
        public ConnectionFailedState FailedState { get; set; }
    }

    /// <summary>
    /// The steps of the tunnel's connection.
    /// </summary>
    public enum NetworkEvent
    {
        Established,
        Disconnecting,
        Disconnected,
        NetworkEventDisconnected,
        Broken,
        Failed,
        ConnectionFailed
    }

    /// <summary>
    /// Why a connection failed.
    /// </summary>
    public enum ConnectionFailedState
    {
        None,
        NoError,
        Unknown,
        MultipleOpenVpnConflict,
        UnsupportedOpenVpnVersion,
        UnsupportedWindowsTap,
        UnsupportedLinuxInternalStack
    }

    /// <summary>
    /// Who or what asks to connect or disconnect.
    /// </summary>
    public enum ConnectionReason
    {
        System,
        User,
        Reconnecting,
        Exit
    }

    /// <summary>
    /// The state of the tunnel's connection.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
