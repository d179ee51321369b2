using System.Collections.Generic;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Contributes user settings.
    /// </summary>
    public interface IUserSettingsProvider
    {
        IEnumerable<UserSetting> Query();
    }

    /// <summary>
    /// Contributes service states.
    /// </summary>
    public interface IServiceStatesProvider
    {
        IEnumerable<ServiceState> Query();
    }
}
