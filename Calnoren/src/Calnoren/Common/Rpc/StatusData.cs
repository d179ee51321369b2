using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// Whether an update of the application is available.
    /// </summary>
    [DataContract]
    public sealed class ApplicationUpdateStatus
    {
        [DataMember]
        public bool IsAvailable { get; set; }
    }

    /// <summary>
    /// Whether this start is the first after an install or an update.
    /// </summary>
    public enum FirstRunState
    {
        None,
        FirstInstall,
        FirstUpdate
    }

    /// <summary>
    /// The upsell a client is asked to show.
    /// </summary>
    public enum UpsellRequest
    {
        None,
        DisconnectedNotification,
        MainBannerNotification,
        GracePeriodBannerNotification
    }

    /// <summary>
    /// The credentials a client signs in with.
    /// </summary>
    [DataContract]
    public sealed class SignInInfo
    {
        [DataMember]
        public string Login { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// The addresses of the GPR endpoints: the direct ones first, the bypass ones as backup.
    /// </summary>
    [DataContract]
    public sealed class GprSettingsData
    {
        [DataMember]
        public string[] BackupUrls { get; set; }

        [DataMember]
        public string[] PrimaryUrls { get; set; }
    }
}
