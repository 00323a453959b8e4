/*
 * Gives the MAC address of this machine's active network adapter as hyphen-separated hex.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace LorraRex.Util
{
    // ネットワークの情報(ログイン、パスワード変更で送る端末の MAC アドレス)
    public static class NetworkUtil
    {
        // 有効な Ethernet(なければ無線)のアダプタの MAC アドレス("AA-BB-CC-DD-EE-FF"、なければ "")
        public static string GeEthernetMacAddress()
        {
            try
            {
                // Only adapters that are up and have a six-byte address are kept. The stable
                // OrderBy puts Ethernet first, so an Ethernet adapter wins over Wi-Fi.
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1);
                var adapter = adapters.FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                if (adapter == null)
                {
                    return "";
                }
                // Each byte becomes two uppercase hex digits, for example bytes 0x00 and 0x1A give
                // "00-1A".
                return string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
            catch (System.Exception e)
            {
                // Any failure is logged and yields "", the same result as finding no adapter.
                LogUtil.GetInstance().Debug(typeof(NetworkUtil), "GeEthernetMacAddress error: " + e.Message);
                return "";
            }
        }
    }
}
