namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// A singleton that the registry builds and initializes when the registry is built.
    /// </summary>
    public interface IServiceControls
    {
        void Initialize();
    }
}
