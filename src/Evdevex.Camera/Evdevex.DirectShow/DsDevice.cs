using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Evdevex.DirectShow
{
    /// <summary>
    /// DirectShow 设备类别
    /// </summary>
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    /// <summary>
    /// Values are passed to COM by position, so the order must stay Brightness = 0 through Gain =
    /// 9. Inserting or reordering members changes which property a call reaches.
    /// </summary>
    public enum VideoProcAmpProperty
    {
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        ColorEnable,
        WhiteBalance,
        Backlight_Compensation,
        Gain
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
    }

    /// <summary>
    /// Methods of an IUnknown-based ComImport interface map to vtable slots in declaration order,
    /// so GetRange, Set and Get must keep this order.
    /// </summary>
    [ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMVideoProcAmp
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check for
        /// 0 themselves.
        /// </summary>
        [PreserveSig]
        int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);

        [PreserveSig]
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);

        [PreserveSig]
        int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid category, out IEnumMoniker enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, out object value, IntPtr errorLog);

        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, ref object value);
    }

    /// <summary>
    /// 系统设备枚举得到的 DirectShow 设备
    /// </summary>
    public class DsDevice
    {
        private static readonly Guid SystemDeviceEnum = new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");

        public IMoniker Mon { get; private set; }

        public string DevicePath { get; private set; }

        /// <summary>
        /// Returns an empty array, not an exception, when the enumerator reports anything but S_OK
        /// or gives no enumerator, as happens for a category with no devices.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var devices = new List<DsDevice>();
            var devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));
            if (devEnum.CreateClassEnumerator(ref category, out IEnumMoniker enumMoniker, 0) != 0 || enumMoniker == null)
            {
                return devices.ToArray();
            }
            var monikers = new IMoniker[1];
            // Next fetches one moniker per call into the reused one-slot array and returns 0 only
            // while it got one. Each device keeps the moniker object itself, so later fetches do
            // not overwrite it.
            while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
            {
                var bagId = typeof(IPropertyBag).GUID;
                monikers[0].BindToStorage(null, null, ref bagId, out object bag);
                object path = null;
                (bag as IPropertyBag)?.Read("DevicePath", out path, IntPtr.Zero);
                // A device whose property bag is missing or lacks DevicePath is still listed, with
                // an empty path.
                devices.Add(new DsDevice { Mon = monikers[0], DevicePath = path as string ?? string.Empty });
            }
            return devices.ToArray();
        }
    }
}
