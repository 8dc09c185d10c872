/*
 * Flattens one ManagedNativeWifi AvailableNetworkPack into plain fields for listing and selecting
 * networks; ChangeData builds each instance and leaves IsSelected false.
 */
using ManagedNativeWifi;
using System;
using System.Linq;

namespace Evdevex.Camera.Models
{
    public class WlanItem
    {
        public string SsidName { get; set; }
        public string SsidByte { get; set; }
        public Guid Interfaces { get; set; }
        public string FileName { get; set; }

        public bool IsSelected { get; set; }
        public BssType BssType { get; set; }

        /// <summary>
        /// SsidByte writes each SSID byte in lowercase hex without zero padding, so bytes 0x41 and
        /// 0x0A give "41a". A null or empty ProfileName becomes an empty FileName.
        /// </summary>
        public static WlanItem ChangeData(AvailableNetworkPack data)
        {
            return new WlanItem
            {
                SsidName = data.Ssid.ToString(),
                SsidByte = string.Join("", data.Ssid.ToBytes().Select(x => Convert.ToString(x, 16))),
                Interfaces = data.Interface.Id,
                FileName = string.IsNullOrEmpty(data.ProfileName) ? string.Empty : data.ProfileName,
                BssType = data.BssType
            };
        }
    }
}
