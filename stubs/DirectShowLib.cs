// Stand-in for the DirectShowLib package, which is not served here. It holds only what
// DirectShowDeviceList calls, and enumerates a device category through Windows' system device
// enumerator.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class DsDevice
    {
        private static readonly Guid SystemDeviceEnum = new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

        public string Name { get; }
        public string DevicePath { get; }

        private DsDevice(string name, string devicePath)
        {
            Name = name;
            DevicePath = devicePath;
        }

        /// <summary>
        /// Lists the devices of the category in enumeration order. An empty category gives an
        /// empty array.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var devices = new List<DsDevice>();
            var deviceEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));
            // The enumerator answers S_FALSE with no moniker enumerator when the category is empty.
            deviceEnum.CreateClassEnumerator(ref category, out IEnumMoniker monikers, 0);
            if (monikers != null)
            {
                var moniker = new IMoniker[1];
                var propertyBagId = typeof(IPropertyBag).GUID;
                while (monikers.Next(1, moniker, IntPtr.Zero) == 0)
                {
                    moniker[0].BindToStorage(null, null, ref propertyBagId, out object bag);
                    var properties = (IPropertyBag)bag;
                    devices.Add(new DsDevice(ReadProperty(properties, "FriendlyName"), ReadProperty(properties, "DevicePath")));
                    Marshal.ReleaseComObject(properties);
                    Marshal.ReleaseComObject(moniker[0]);
                }
                Marshal.ReleaseComObject(monikers);
            }
            Marshal.ReleaseComObject(deviceEnum);
            return devices.ToArray();
        }

        /// <summary>
        /// A property the device does not have gives null.
        /// </summary>
        private static string ReadProperty(IPropertyBag properties, string name)
        {
            return properties.Read(name, out object value, IntPtr.Zero) == 0 ? value as string : null;
        }
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid deviceClass, out IEnumMoniker enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, out object value, IntPtr errorLog);
    }
}
