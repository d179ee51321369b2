/*
 * Contract for storing and reading back the most recent UpdateInfo and UpdateAttempt, with a way
 * to clear the stored infos.
 */
namespace Foundation.Update
{
    using Vpn.ServiceDiscovery;

    internal interface IUpdateHistorian
    {
        void ClearUpdateInfos();

        void SaveUpdateInfo(UpdateInfo updateInfo);
        void SaveUpdateAttempt(UpdateAttempt updateAttempt);

        UpdateInfo GetLastUpdateInfo();
        UpdateAttempt GetLastUpdateAttempt();
    }
}
