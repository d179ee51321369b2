using Calnoren.Common.Rpc;

namespace Calnoren.Service.Backend.Events
{
    /// <summary>
    /// Published when service discovery brings new GPR settings.
    /// </summary>
    internal sealed class GprSettingsDataUpdatedEvent
    {
        public GprSettingsDataUpdatedEvent(GprSettingsData data)
        {
            Data = data;
        }

        public GprSettingsData Data { get; }
    }
}
