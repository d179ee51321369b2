namespace Foundation.Common.Networking
{
    /// <summary>
    /// The service that looks up this machine's IP addresses (held by the management channel; it
    /// offers no operation of its own).
    /// </summary>
    public interface IIPAddressService
    {
    }

    /// <summary>
    /// The IP-address service.
    /// </summary>
    public sealed class IPAddressService : IIPAddressService
    {
    }
}
