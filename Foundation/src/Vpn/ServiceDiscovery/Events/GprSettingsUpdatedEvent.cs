namespace Foundation.Vpn.ServiceDiscovery.Events
{
    /// <summary>
    /// Published when service discovery gives GPR settings that differ from the ones it gave before.
    /// </summary>
    public sealed class GprSettingsUpdatedEvent
    {
        public GprSettingsUpdatedEvent(GprSettings settings)
        {
            Settings = settings;
        }

        public GprSettings Settings { get; }
    }
}
