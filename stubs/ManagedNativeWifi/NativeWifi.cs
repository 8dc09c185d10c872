// Stand-in for the package ManagedNativeWifi, which is not served here: the few types and calls the
// program uses, over the Windows Native Wifi API (wlanapi.dll).
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedNativeWifi
{
    public enum BssType
    {
        Infrastructure = 1,
        Independent = 2,
        Any = 3
    }

    public class NetworkIdentifier
    {
        private readonly byte[] bytes;

        public NetworkIdentifier(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] ToBytes() => (byte[])bytes.Clone();

        public override string ToString() => Encoding.UTF8.GetString(bytes);
    }

    public class InterfaceInfo
    {
        public Guid Id { get; init; }
        public string Description { get; init; }
    }

    public class AvailableNetworkPack
    {
        public InterfaceInfo Interface { get; init; }
        public NetworkIdentifier Ssid { get; init; }
        public BssType BssType { get; init; }
        public string ProfileName { get; init; }
        public bool IsConnected { get; init; }
    }

    public static class NativeWifi
    {
        private const int InterfaceInfoSize = 532;
        private const int AvailableNetworkSize = 628;
        private const int ProfileInfoSize = 516;
        private const int AvailableNetworkConnected = 1;

        public static IEnumerable<InterfaceInfo> EnumerateInterfaces()
        {
            return Session(handle =>
            {
                Check(WlanEnumInterfaces(handle, IntPtr.Zero, out IntPtr list));
                try
                {
                    return ReadList(list, InterfaceInfoSize, item => new InterfaceInfo
                    {
                        Id = Marshal.PtrToStructure<Guid>(item),
                        Description = Marshal.PtrToStringUni(item + 16)
                    });
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            });
        }

        public static IEnumerable<AvailableNetworkPack> EnumerateAvailableNetworks()
        {
            var networks = new List<AvailableNetworkPack>();
            foreach (var info in EnumerateInterfaces())
            {
                Session(handle =>
                {
                    var id = info.Id;
                    Check(WlanGetAvailableNetworkList(handle, ref id, 0, IntPtr.Zero, out IntPtr list));
                    try
                    {
                        networks.AddRange(ReadList(list, AvailableNetworkSize, item => new AvailableNetworkPack
                        {
                            Interface = info,
                            ProfileName = Marshal.PtrToStringUni(item),
                            Ssid = new NetworkIdentifier(ReadBytes(item + 516, Marshal.ReadInt32(item + 512))),
                            BssType = (BssType)Marshal.ReadInt32(item + 548),
                            IsConnected = (Marshal.ReadInt32(item + 620) & AvailableNetworkConnected) != 0
                        }));
                    }
                    finally
                    {
                        WlanFreeMemory(list);
                    }
                    return true;
                });
            }
            return networks;
        }

        public static IEnumerable<string> EnumerateProfileNames(Guid interfaceId)
        {
            return Session(handle =>
            {
                Check(WlanGetProfileList(handle, ref interfaceId, IntPtr.Zero, out IntPtr list));
                try
                {
                    return ReadList(list, ProfileInfoSize, item => Marshal.PtrToStringUni(item));
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            });
        }

        public static bool ConnectNetwork(Guid interfaceId, string profileName, BssType bssType)
        {
            return Session(handle =>
            {
                var parameters = new WLAN_CONNECTION_PARAMETERS { wlanConnectionMode = 0, strProfile = profileName, dot11BssType = bssType };
                return WlanConnect(handle, ref interfaceId, ref parameters, IntPtr.Zero) == 0;
            });
        }

        public static bool DisconnectNetwork(Guid interfaceId)
        {
            return Session(handle => WlanDisconnect(handle, ref interfaceId, IntPtr.Zero) == 0);
        }

        private static T Session<T>(Func<IntPtr, T> action)
        {
            Check(WlanOpenHandle(2, IntPtr.Zero, out _, out IntPtr handle));
            try
            {
                return action(handle);
            }
            finally
            {
                WlanCloseHandle(handle, IntPtr.Zero);
            }
        }

        private static List<T> ReadList<T>(IntPtr list, int itemSize, Func<IntPtr, T> read)
        {
            var count = Marshal.ReadInt32(list);
            var items = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                items.Add(read(list + 8 + i * itemSize));
            }
            return items;
        }

        private static byte[] ReadBytes(IntPtr source, int length)
        {
            var bytes = new byte[Math.Clamp(length, 0, 32)];
            Marshal.Copy(source, bytes, 0, bytes.Length);
            return bytes;
        }

        private static void Check(uint result)
        {
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception((int)result);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_PARAMETERS
        {
            public int wlanConnectionMode;
            public string strProfile;
            public IntPtr pDot11Ssid;
            public IntPtr pDesiredBssidList;
            public BssType dot11BssType;
            public uint dwFlags;
        }

        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr availableNetworkList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetProfileList(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr reserved, out IntPtr profileList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref WLAN_CONNECTION_PARAMETERS connectionParameters, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanDisconnect(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr reserved);
    }
}
