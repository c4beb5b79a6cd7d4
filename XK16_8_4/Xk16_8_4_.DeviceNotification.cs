/*
 * Declares the Win32 device-notification pieces the component uses: message and notification
 * constants, the two user32 imports, and two sequential layouts for the broadcast header, one
 * passed in when registering and one read back from arrival messages. It also holds the
 * enumeration state that the component's methods share. Apart from deviceNotificationHandle and
 * ConnectedDevices, these fields are static, so every instance of the component shares one devices
 * array, one expected PID, one removed-device record and one set of flags.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using PIEHid32Net;
using System.ComponentModel.Design;

namespace XK16_8_4
{
    public partial class Xk16_8_4_
    {
        //Device notification messages

        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        private const int WM_DESTROY = 0x0002;

        private const int WM_DEVICECHANGE = 0x0219;

        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;


        /// <summary>
        /// With Pack = 1 and 256 Unicode characters the marshaled size is 4 + 4 + 4 + 16 + 512 =
        /// 540 bytes, the value parentControl_HandleCreated stores in Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class DeviceBroadcastInterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        protected static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, uint nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        protected static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbcc_size;

            public uint dbcc_devicetype;

            public uint dbcc_reserved;

            public Guid dbcc_classguid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string dbcc_name1;
        }

        protected IntPtr deviceNotificationHandle;

        protected static DeviceBroadcastInterface dbi = new DeviceBroadcastInterface();

        protected static PIEDevice[] devices;

        /// <summary>
        /// Stays -1 until a device arrival sets it; Enumerate compares it with each candidate PID
        /// to set EnumerationSuccess.
        /// </summary>
        protected static int expectedPID = -1;

        public VALID_DEVICES[] ConnectedDevices;

        protected static bool disconnecteddevice = false;

        protected static VALID_DEVICES removeddevice;

        protected static bool EnumerationSuccess;

        protected static bool IsPluginEnum;
    }
}
