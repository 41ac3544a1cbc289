/*
 * Lists the system's DirectShow video input devices as small value records that hold a name, a
 * device path and a zero-based position.
 */
using System;
using System.Collections.Generic;
using DirectShowLib;

namespace USBreezeViewer
{
    public class DirectShowDeviceList
    {
        public struct DirectShowDevice
        {
            public string Name;
            public string DevicePath;
            public int Index;

            public DirectShowDevice(string name, string devicePath, int index)
            {
                Name = name; this.DevicePath = devicePath; this.Index = index;
            }

            /// <summary>
            /// Controls that display the struct show the device name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
        public static List<DirectShowDevice> GetDevices()
        {
            DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            List<DirectShowDevice> deviceList = new List<DirectShowDevice>();
            int i = 0;

            foreach (DsDevice device in devices)
            {
                // The index is the position in the order that GetDevicesOfCat returned, starting
                // from 0.
                deviceList.Add(new DirectShowDevice(device.Name, device.DevicePath, i++));
            }

            return deviceList;
        }
    }
}
