using Evdevex.Camera.Models;
using Evdevex.Helper;
using ManagedNativeWifi;

namespace Evdevex.Camera.Helper
{
    /// <summary>
    /// 无线摄像头的 Wi-Fi 网络：查找、绑定（已保存的配置文件）与连接
    /// </summary>
    public static class WlanHelper
    {
        // 展台摄像头的网络：SSID 以 BH-（无线展台）或 VSKY（手机摄像头）开头
        private static readonly string[] BoothSsidPrefixes = { "BH-", "VSKY" };

        /// <summary>
        /// Any failure of the native query is logged and reported as no adaptor.
        /// </summary>
        public static bool HasWifiAdaptor()
        {
            try
            {
                return NativeWifi.EnumerateInterfaces().Any();
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// 可见的展台网络；无网卡或查找失败返回 null
        /// </summary>
        public static List<WlanItem> GetBoothSsidList()
        {
            return GetBoothNetworks(false);
        }

        /// <summary>
        /// 当前已连接的展台网络
        /// </summary>
        public static List<WlanItem> GetBoothConnectSsidList()
        {
            return GetBoothNetworks(true);
        }

        public static bool HasProfile(WlanItem item)
        {
            try
            {
                // The lookup uses the name from ProfileName, and only the interface stored on the
                // item is searched.
                return NativeWifi.EnumerateProfileNames(item.Interfaces).Contains(ProfileName(item));
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// 用已保存的配置文件连接，等待连接完成（最多 10 秒）
        /// </summary>
        public static bool Connect(WlanItem item)
        {
            try
            {
                if (!HasProfile(item) || !NativeWifi.ConnectNetwork(item.Interfaces, ProfileName(item), item.BssType))
                {
                    return false;
                }
                // 20 polls of 500 ms each give the 10-second limit. A null list from a failed
                // query counts as not yet connected, so polling continues.
                for (int i = 0; i < 20; i++)
                {
                    if (GetBoothConnectSsidList()?.Any(x => x.SsidByte == item.SsidByte) == true)
                    {
                        return true;
                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
            }
            return false;
        }

        public static bool Disconnect(WlanItem item)
        {
            try
            {
                return NativeWifi.DisconnectNetwork(item.Interfaces);
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// 网络的配置文件名：未记录时与 SSID 同名
        /// </summary>
        private static string ProfileName(WlanItem item)
        {
            return string.IsNullOrEmpty(item.FileName) ? item.SsidName : item.FileName;
        }

        /// <summary>
        /// Returns null only when the query throws. No matching network gives an empty list, so
        /// callers must handle both.
        /// </summary>
        private static List<WlanItem> GetBoothNetworks(bool connectedOnly)
        {
            try
            {
                // The prefix match is case-sensitive. With connectedOnly false, connected and
                // unconnected networks are both returned.
                return NativeWifi.EnumerateAvailableNetworks()
                    .Where(x => (!connectedOnly || x.IsConnected) && BoothSsidPrefixes.Any(p => x.Ssid.ToString().StartsWith(p)))
                    .Select(WlanItem.ChangeData)
                    .ToList();
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex);
                return null;
            }
        }
    }
}
