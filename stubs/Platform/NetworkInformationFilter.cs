// Stand-in for the Wi-Fi SSID of the active adapter (read through the Windows WLAN API): there is
// no WLAN API here, so the name of an operational wireless adapter stands for its SSID, and null is
// answered when there is none.
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Foundation.Vpn.Ext
{
    /// <summary>Wi-Fi information of the active adapter.</summary>
    public static class NetworkInformationFilter
    {
        public static Task<string> GetActiveAdapterSsidAsync()
        {
            return Task.Run(() => NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && i.OperationalStatus == OperationalStatus.Up)
                ?.Name);
        }
    }
}
