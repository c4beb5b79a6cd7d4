/*
 * Wraps a family of HID devices, reached through PIEHid32Net, as a Windows Forms component that
 * finds matching units, polls their input reports and sends them output commands. Enumerate fills
 * the static devices array from PIEDevice.EnumeratePIE and builds ConnectedDevices, whose
 * PieHandle fields index into that array. Each per-device command method checks the same guards
 * before writing a report. A 50 ms Windows Forms timer reads queued reports, compares them with
 * the stored lastdata bytes and raises ButtonChange and GenerateReportData. Plug-in is caught by a
 * NativeWindow watching WM_DEVICECHANGE on the parent control, which re-runs Enumerate; removal
 * arrives through HandlePIEHidError, which shrinks ConnectedDevices and leaves DeviceUnplug to the
 * next tick. The devices array, the plug flags and the removed-device record are static, so all
 * instances share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Drawing;
using System.Threading;
using PIEHid32Net;

namespace Xk16LCD
{
    /// <summary>
    /// A designer can drop this component onto a form, and ButtonChange is the event it wires up by
    /// default. It implements PIEErrorHandler so that Enumerate can register each opened device
    /// with SetErrorCallback(this) and receive that device's errors in HandlePIEHidError.
    /// </summary>
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Xk16LCD_), "Resources.XK24_.bmp")]
    [DefaultEvent("ButtonChange")]
    public class Xk16LCD_ : System.ComponentModel.Component, PIEHid32Net.PIEErrorHandler
    {
        #region Class Events

        /// <summary>
        /// Signature of ButtonChange handlers. The args carry the unit's identity, the CID of the
        /// key that changed, its press state and the full state array built by GetButtonStates.
        /// </summary>
        public delegate void OnButtonHandler(XKeyEventArgs e);
        /// <summary>
        /// DevicePlug and DeviceUnplug both use this signature. Their args identify the unit by
        /// PID, UID, OEM version and its index in the static devices array.
        /// </summary>
        public delegate void OnDeviceChangeHandler(XKeyPlugEventArgs e);
        /// <summary>
        /// Signature of GenerateReportData handlers. That event is raised for reports whose byte 2
        /// is 2 or 3, not for ordinary key changes.
        /// </summary>
        public delegate void OnGenerateReportData(XKeyEventArgs e);

        #endregion

        #region Class private variables

        /// <summary>
        /// Filter values for this instance; -1 in any of the three means that field is not checked.
        /// Each public setter clamps its value and re-runs Enumerate. timer1_Tick and every command
        /// method compare against these values again before touching a device.
        /// </summary>
        private int _TargetProductID = -1;
        private int _TargetUnitID = -1;
        private int _TargetOEMVersionID = -1;
        /// <summary>
        /// Read only through AutoEnumerate in the constructor, where it still holds true. Later
        /// changes just record the value, and the Target setters enumerate regardless of it.
        /// </summary>
        private bool _AutoEnumerate = true;
        /// <summary>
        /// Mirrors timer1.Enabled through the Enabled property. When false, no polling and no
        /// deferred unplug events happen, but command methods and Enumerate still run.
        /// </summary>
        private bool _Enabled = true;
        #endregion

        #region Structs
        /// <summary>
        /// Snapshot of one opened unit. Entries live in the ConnectedDevices array and are changed
        /// in place through the array index, since changes to a copied struct would not write back.
        /// lastdata is an array reference, so copies of an entry share the same byte buffer.
        /// </summary>
        public struct VALID_DEVICES
        {
            #region Properties
            /// <summary>
            /// Index of this unit in the static devices array, or -1 once the unit is marked as
            /// gone. Every command method returns without writing when it is -1.
            /// </summary>
            public int PieHandle;
            /// <summary>
            /// These four flags are written only by the Pid setter below.
            /// </summary>
            public bool KeyboardInterface { get; private set; }
            public bool MouseInterface { get; private set; }
            public bool JoystickInterface { get; private set; }
            public bool MultimediaInterface { get; private set; }
            /// <summary>
            /// Copy of the previous input report. Enumerate creates it with ReadLength bytes, all
            /// zero, so the first report after enumeration shows any key already held as newly
            /// pressed.
            /// </summary>
            public byte[] lastdata;
            private int _Pid;
            /// <summary>
            /// Setting Pid also derives the four interface flags. For example, 0x52a sets all four,
            /// 0x527 sets mouse and joystick only, and 0x529 or -1 sets none.
            /// </summary>
            public int Pid
            {
                get
                {
                    return _Pid;
                }
                set
                {
                    _Pid = value;
                    #region Keyboard Interface
                    if (value == 0x524 ||  //K16
                        value == 0x525 ||  //K16D12
                        value == 0x526 ||  //K16JS12
                        value == 0x528 ||  //K16DM12
                        value == 0x52a ||  //K16DMJS12
                        value == 0x52b)
                    {
                        KeyboardInterface = true;
                    }
                    else
                    {
                        KeyboardInterface = false;
                    }
                    #endregion
                    #region Mouse Interface
                    if (value == 0x527 ||  //K16M12
                        value == 0x528 ||  //K16DM12
                        value == 0x52a)    //K16DMJS12
                    {
                        MouseInterface = true;
                    }
                    else
                    {
                        MouseInterface = false;
                    }
                    #endregion
                    #region Joystick Interface
                    if (value == 0x526 ||  //K16JS12
                        value == 0x527 ||  //K16M12
                        value == 0x52a)    //K16DMJS12
                    {
                        JoystickInterface = true;
                    }
                    else
                    {
                        JoystickInterface = false;
                    }
                    #endregion
                    #region Multimedia Interface
                    if (value == 0x524 ||  //K16
                        value == 0x525 ||  //K16D12
                        value == 0x52a)    //K16DMJS12
                    {
                        MultimediaInterface = true;
                    }
                    else
                    {
                        MultimediaInterface = false;
                    }
                    #endregion
                }
            }
            /// <summary>
            /// Read from byte 1 of the 0xD6 reply in Enumerate, then refreshed from byte 1 of each
            /// report that timer1_Tick or GetSecurityKey reads.
            /// </summary>
            public int UnitID;
            public int ReadLength;
            public int WriteLength;
            /// <summary>
            /// OEM version as an unsigned 16-bit value. Enumerate maps a negative Version from
            /// PIEHid32Net into 0..65535, and SetOEMVersionID overwrites it after a successful
            /// write.
            /// </summary>
            public int OEMVersion;
            public string ProductString;
            /// <summary>
            /// Byte 11 of the 0xD6 reply read during Enumerate; it is not the OEM version.
            /// </summary>
            public int FirmwareVersion;
            /// <summary>
            /// Set from the upper four bits of the last byte of that same reply; all four set means
            /// locked.
            /// </summary>
            public Boolean IsDeviceLock;
            #endregion
        }
        #endregion

        #region HID device detection

        /// <summary>
        /// Win32 values used with RegisterDeviceNotification and WM_DEVICECHANGE. The flags value 4
        /// combines the window-handle recipient, 0, with the all-interface-classes option, so the
        /// filter's class GUID does not narrow the notifications.
        /// </summary>
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int WM_DESTROY = 0x0002;
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;


        /// <summary>
        /// Notifications go to the parent control's window handle. The returned handle is kept per
        /// instance so it can be released in Dispose or before registering again.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, uint nFlags);
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// Layout used to read arrival messages. The fixed header is followed by the device path,
        /// marshalled as a 260-character inline string, so the path can be read straight from
        /// LParam.
        /// </summary>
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

        /// <summary>
        /// Filter passed to RegisterDeviceNotification. It is marshalled as a class, so Size must
        /// be filled from Marshal.SizeOf before the call, which parentControl_HandleCreated does.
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

        /// <summary>
        /// The filter and the devices array are static, so every instance of the component shares
        /// them. The notification handle is each instance's own.
        /// </summary>
        protected static DeviceBroadcastInterface dbi = new DeviceBroadcastInterface();
        /// <summary>
        /// Per-instance notification handle. It stays IntPtr.Zero until a parent control creates
        /// its window handle.
        /// </summary>
        protected IntPtr deviceNotificationHandle;
        /// <summary>
        /// Result of the latest PIEDevice.EnumeratePIE call, shared by all instances. Enumerate
        /// replaces it, and any PieHandle stored from an earlier enumeration then indexes the new
        /// array's order.
        /// </summary>
        protected static PIEDevice[] devices;
        /// <summary>
        /// Opened units that passed the target filters. It is null before any match and after an
        /// enumeration that finds none. Callers pass an index into this array to every command
        /// method. HandlePIEHidError compacts the array, which shifts the positions of later
        /// entries.
        /// </summary>
        public VALID_DEVICES[] ConnectedDevices = null;

        /// <summary>
        /// Identity of the last unit removed. HandlePIEHidError fills it, and timer1_Tick reads it
        /// to build the DeviceUnplug args.
        /// </summary>
        protected static VALID_DEVICES removeddevice;
        

        // Set True after a valid expected new PID has been found.
        protected static Boolean EnumerationSuccess = false;
        //Set True only during a plugin event enumeration.
        protected static Boolean IsPluginEnum = false;
        /// <summary>
        /// PID taken from the latest arrival message. Enumerate sets EnumerationSuccess when it
        /// sees a device with this PID.
        /// </summary>
        protected static int expectedPID = -1;
        /// <summary>
        /// Set by HandlePIEHidError and cleared by the next timer1_Tick after it raises
        /// DeviceUnplug. The flag is static, so the first instance whose timer ticks delivers the
        /// event.
        /// </summary>
        protected static Boolean disconnecteddevice = false;

        #endregion

        #region Public Control Properies
        /// <summary>
        /// Accepts -1 or one of the listed PIDs. Any other value, including values below -1, ends
        /// up as -1, which turns the PID filter off. Every assignment re-enumerates.
        /// </summary>
        [Description("PID that this instance of the component will work with. -1 supports all valid PIDs. Change setting to limit this instance of the component to a specific valid PID.")]
        [DefaultValue(-1)]
        [DisplayName("TargetProductID")]
        public int TargetProductID
        {
            get
            {
                return _TargetProductID;
            }
            set
            {
                if (value < -1)
                {
                    _TargetProductID = -1;
                }
                // Values below -1 were already set to -1 above and still reach the else branch, so
                // the result is -1 either way; 0x530, for example, also gives -1.
                if (value == -1 ||
                    value == 0x524 ||  // K16
                    value == 0x525 ||  // K16D12
                    value == 0x526 ||  // K16JS12
                    value == 0x527 ||  // K16M12
                    value == 0x528 ||  // K16DM12
                    value == 0x529 ||  // K16DM12_1,
                    value == 0x52a)    //K16DMJS12
                {
                    _TargetProductID = value;
                }
                else
                {
                    _TargetProductID = -1;
                }

                // Re-enumerating applies the new filter at once. Units that no longer match are
                // not reopened and disappear from ConnectedDevices.
                Enumerate();
            }
        }

        [Description("UID that this instance of the component will work with. -1 supports all UIDs. Change setting (0-255) to limit this instance of the component to a specific valid PID.")]
        [DefaultValue(-1)]
        [DisplayName("TargetUnitID")]
        public int TargetUnitID
        {
            get
            {
                return _TargetUnitID;
            }
            set
            {
                // The value is stored first and then clamped: -5 becomes -1, 300 becomes 255, and
                // 0..255 are kept.
                _TargetUnitID = value;
                if (value < -1)
                {
                    _TargetUnitID = -1;
                }
                if (value > 255)
                {
                    _TargetUnitID = 255;
                }

                // Enumerate reads each unit's ID from the device itself, so only units whose
                // reported ID equals this value stay open.
                Enumerate();
            }
        }

        [Description("OEM Version ID that this instance of the component will work with. -1 supports all valid IDs. Change setting to limit this instance of the component to a specific valid OEM Version ID (0-32767).")]
        [DefaultValue(-1)]
        [DisplayName("TargetOEMVersionID")]
        public int TargetOEMVersionID
        {
            get
            {
                return _TargetOEMVersionID;
            }
            set
            {
                // Clamped to -1..65535; 70000, for example, becomes 65535. Enumerate compares it
                // with the raw Version from PIEHid32Net, while later checks compare it with the
                // stored OEMVersion, which Enumerate maps into 0..65535.
                _TargetOEMVersionID = value;
                if (value < -1)
                {
                    _TargetOEMVersionID = -1;
                }
                if (value > 65535)
                {
                    _TargetOEMVersionID = 65535;
                }

                Enumerate();
            }
        }

        [Description("When set to True, the component will attempt to enumerate devices automatically. When set to False, the Enumerate() method will need to be called explicitly.")]
        [DefaultValue(true)]
        [DisplayName("AutoEnumerate")]
        public bool AutoEnumerate
        {
            get
            {
                return _AutoEnumerate;
            }
            set
            {
                _AutoEnumerate = value;
            }
        }

        /// <summary>
        /// Free slot for caller data. Nothing in the component reads it except this getter.
        /// </summary>
        [Description("User-defined data as specified with the object.")]
        [Category("Data")]
        [DefaultValue("")]
        [DisplayName("Tag")]
        [TypeConverter(typeof(StringConverter))]
        [Bindable(true)]
        public object Tag
        {
            get
            {
                return _Tag;
            }
            set
            {
                _Tag = value;
            }
        }
        #endregion

        #region Events


        [Category("Behavior")]
        [Description("Set to False to temporarily disable the component.")]
        [DefaultValue(true)]
        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                _Enabled = value;
                // The timer is the only source of DeviceUnplug and GenerateReportData, and the
                // main source of ButtonChange besides GetSecurityKey. Stopping it holds those
                // events back until it runs again.
                timer1.Enabled = value;
            }
        }
        /// <summary>
        /// Raised once for each changed key bit in a report. It is also raised once with CID 1017
        /// when byte 2 changes and bit 1 of the new value is clear. Handlers run on the thread that
        /// runs timer1's Tick, or on the thread that called GetSecurityKey.
        /// </summary>
        [Description("Executed when X-keys button is pressed or released.")]
        public event OnButtonHandler ButtonChange;
        /// <summary>
        /// Raised from Enumerate for units not found in the previous list. It is not raised on a
        /// first enumeration unless an arrival message started that enumeration.
        /// </summary>
        [Description("Executed when device is plugged in.")]
        public event OnDeviceChangeHandler DevicePlug;
        /// <summary>
        /// Raised from timer1_Tick, not from the error callback, using the record that
        /// HandlePIEHidError saved.
        /// </summary>
        [Description("Executed when device is unplugged.")]
        public event OnDeviceChangeHandler DeviceUnplug;

        /// <summary>
        /// Raised for each polled report whose byte 2 is 2 or 3, such as a report sent after
        /// GenerateReport.
        /// </summary>
        [Description("Generates an input report from selected device(s).")]
        public event OnGenerateReportData GenerateReportData;

        #endregion

        #region Constructor

		/// <summary>
		/// Order matters here: InitializeComponent must create timer1 before it is enabled.
		/// Enumerate runs with all target filters at -1, so it opens every supported unit. Because
		/// no previous list exists, it raises no DevicePlug unless the shared IsPluginEnum flag is
		/// still set.
		/// </summary>
		public Xk16LCD_()
		{
			InitializeComponent();


            // Object initializers run after the constructor, so AutoEnumerate is still true here
            // and this branch always runs.
            if (AutoEnumerate)
            {
                Enumerate();
            }
            // The timer is started without consulting Enabled, which is also true at this point.
            timer1.Enabled = true;

            //removed device information.
            removeddevice.PieHandle = -1;
            // These -1 markers are written after Enumerate. removeddevice is static, so each new
            // instance resets the shared record.
            removeddevice.Pid = -1;
            removeddevice.UnitID = -1;
            removeddevice.OEMVersion = -1;
		}


        /// <summary>
        /// Callback from PIEHid32Net for each device registered with SetErrorCallback. Only error
        /// 307 is handled. The method finds the matching ConnectedDevices entry through the
        /// device's index in devices, saves its identity in removeddevice, drops the entry from the
        /// array, and sets disconnecteddevice so the next timer tick raises DeviceUnplug. Other
        /// codes change nothing. For 307 with no matching entry, only removeddevice's PID and OEM
        /// fields are overwritten.
        /// </summary>
        public void HandlePIEHidError(PIEDevice sourceDevice, int error)
        {
            if (error == 307)
            {
                // This is the raw Version from PIEHid32Net, not mapped the way Enumerate maps
                // OEMVersion. DeviceUnplug can therefore carry a different OEM value than
                // DevicePlug did, but only when the raw value is negative.
                removeddevice.Pid = sourceDevice.Pid;
                removeddevice.OEMVersion = sourceDevice.Version;

                if(ConnectedDevices !=null)
                    if (ConnectedDevices.Count() > 0)
                    {
                        int pieindex = -1;
                        // A reference comparison finds the device object's position in devices,
                        // which is the value stored as PieHandle.
                        for (int i = 0; i < devices.Count(); i++)
                        {
                            if (devices[i] == sourceDevice)
                            {
                                pieindex = i;
                                break;
                            }
                        }

                        int connecteddeviceindex = -1;
                        if (pieindex != -1)
                        {
                            for (int i = 0; i < ConnectedDevices.Count(); i++)
                            {
                                if (pieindex == ConnectedDevices[i].PieHandle)
                                {
                                    connecteddeviceindex = i;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            return;
                        }


                        if (connecteddeviceindex != -1)
                        {
                            // The UID comes from the entry rather than the device object, because
                            // the entry holds the ID last read from the unit's reports.
                            removeddevice.UnitID = ConnectedDevices[connecteddeviceindex].UnitID;
                            removeddevice.PieHandle = pieindex;

                            // The -1 PieHandle is the mark the filtering loop below keys on.
                            ConnectedDevices[connecteddeviceindex].PieHandle = -1;
                            ConnectedDevices[connecteddeviceindex].Pid = -1;
                            ConnectedDevices[connecteddeviceindex].UnitID = -1;
                            ConnectedDevices[connecteddeviceindex].OEMVersion = -1;
                        }
                        else
                        {
                            return;
                        }

                        // Rebuilds the array without the marked entry. With three entries and the
                        // middle one removed, the array shrinks to two and the former index 2
                        // becomes index 1, so indices held by callers past the removed entry shift
                        // down by one.
                        List<VALID_DEVICES> validlist = new List<VALID_DEVICES>();
                        for (int i = 0; i < ConnectedDevices.Count(); i++)
                        {
                            if (ConnectedDevices[i].PieHandle != -1)
                            {
                                validlist.Add(ConnectedDevices[i]);
                            }
                        }

                        Array.Resize(ref ConnectedDevices, validlist.Count());

                        for (int i = 0; i < validlist.Count(); i++)
                        {
                            ConnectedDevices[i] = validlist[i];
                        }

                        // The unplug event is not raised inside this callback; the timer raises
                        // it.
                        disconnecteddevice = true;
                    }
            }
        }
        /// <summary>
        /// Runs every 50 ms on the timer's thread. It first delivers any pending unplug. Then, for
        /// each entry with a valid PieHandle, it reads queued reports until ReadData stops
        /// returning 0, decodes each report and raises events, and only then copies the report into
        /// lastdata so the next one is compared with it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The unplug record is handled before the empty-list check. Removing the last unit
            // leaves ConnectedDevices with zero entries, and its DeviceUnplug still fires.
            if (disconnecteddevice == true)
            {
                XKeyPlugEventArgs args = new XKeyPlugEventArgs();
                args.PID = removeddevice.Pid;
                args.UID = removeddevice.UnitID;
                args.OEMVersionID = removeddevice.OEMVersion;
                // PIEHandle is the removed unit's position in devices, as in its plug event.
                args.PIEHandle = removeddevice.PieHandle;
                OnDeviceUnPlug(args);
                disconnecteddevice = false;
            }

            if (ConnectedDevices == null || ConnectedDevices.Count() == 0)
            {
                return;
            }


            for (int k = 0; k < ConnectedDevices.Count(); k++)
            {
                if (ConnectedDevices[k].PieHandle != -1)
                {
                    // A filter mismatch returns from the whole tick, so entries after this one are
                    // not read during this tick.
                    if (TargetProductID != ConnectedDevices[k].Pid && TargetProductID != -1)
                        return;
                    if (TargetUnitID != ConnectedDevices[k].UnitID && TargetUnitID != -1)
                        return;
                    if (TargetOEMVersionID != ConnectedDevices[k].OEMVersion && TargetOEMVersionID != -1)
                        return;

                    int pieindex = ConnectedDevices[k].PieHandle;

                    // check for and read data
                    byte[] newData = null;

                    // ReadData fills newData. Each pass handles one report, so several reports
                    // queued within one 50 ms interval each produce their own events.
                    while (devices[pieindex].ReadData(ref newData) == 0)
                    {
                        // Reports shorter than 37 bytes end this entry's loop. The decoding below
                        // reads indices up to 35.
                        if ((TargetProductID != devices[pieindex].Pid && TargetProductID != -1) || newData.Length < 37)
                            break;

                        Boolean isGenerateReport = false;

                        // A byte 2 value above 3 ends the whole tick before lastdata is updated.
                        // That report is dropped, and the remaining entries wait for the next
                        // tick.
                        if (newData[02] > 0x03)
                        {
                            return;
                        }
                        // Bit 1 of byte 2 marks a generated report. Values 2 and 3 raise
                        // GenerateReportData, and key events below still fire for changed bits,
                        // with GeneratedData set.
                        if (newData[02] == 0x02 || newData[02] == 0x03)
                            isGenerateReport = true;


                        // The ID is refreshed from each report before any args are built, so
                        // events carry a UID changed by SetDeviceUID or on the unit.
                        ConnectedDevices[k].UnitID = newData[1];

                        // Bytes 32..35 form a big-endian 32-bit count; 00 01 02 03 gives
                        // 0x00010203 = 66051. The long literal keeps a top byte of 0x80 or more
                        // from overflowing int.
                        long timestamp = newData[32] * 0x1000000L + newData[33] * 0x10000 + newData[34] * 0x100 + newData[35];
                        Boolean numLockState = false;
                        Boolean capsLockState = false;
                        Boolean scrollLockState = false;

                        byte val;
                        // Bits 0, 1 and 2 of byte 7 give the Num, Caps and Scroll Lock states. A
                        // byte of 0x05, for example, means Num and Scroll on and Caps off.
                        val = (byte)(newData[7] & 0x01);
                        if (val == 0x01)
                            numLockState = true;
                        val = (byte)(newData[7] & 0x02);
                        if (val == 0x02)
                            capsLockState = true;
                        val = (byte)(newData[7] & 0x04);
                        if (val == 0x04)
                            scrollLockState = true;

                        // A change in byte 2 with bit 1 clear is reported as key CID 1017, with
                        // bit 0 as its press state. A change from 0 to 1 is a press and 1 to 0 a
                        // release. A change from 0 to 2 raises nothing here.
                        if (newData[02] != ConnectedDevices[k].lastdata[2])
                        {
                            val = (byte)(newData[02] & 0x02);
                            if (val == 0x00)
                            {
                                bool pressstate = true;
                                val = (byte)(newData[02] & 0x01);
                                if (val == 0x00)
                                    pressstate = false;
                                int pid = ConnectedDevices[k].Pid;
                                int oemver = ConnectedDevices[k].OEMVersion;
                                int uid = ConnectedDevices[k].UnitID;
                                int button = 1017;
                                bool alt = false;
                                bool control = false;
                                bool shift = false;
                                // Modifier state is read from the PC keyboard when the report is
                                // processed, not from the report itself.
                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                    alt = true;
                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                    control = true;
                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                    shift = true;

                                XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                args.PID = pid;
                                args.OEMVersionID = oemver;
                                args.UID = uid;
                                args.CID = button;
                                args.PIEHandle = ConnectedDevices[k].PieHandle;
                                args.PressState = pressstate;
                                args.GeneratedData = isGenerateReport;
                                args.TimeStamp = timestamp;
                                // GetButtonStates runs before lastdata is updated, so its codes
                                // describe this report against the previous one.
                                args.ButtonStates = GetButtonStates(newData, k);
                                args.NumLockState = numLockState;
                                args.CapsLockState = capsLockState;
                                args.ScrollLockState = scrollLockState;
                                if (ButtonChange != null)
                                    ButtonChange(args);
                            }
                        }

                        if (isGenerateReport)
                        {
                            bool alt = false;
                            bool control = false;
                            bool shift = false;
                            if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                alt = true;
                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                control = true;
                            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                shift = true;

                            XKeyEventArgs genargs = new XKeyEventArgs(alt, control, shift);
                            genargs.PID = ConnectedDevices[k].Pid;
                            genargs.OEMVersionID = ConnectedDevices[k].OEMVersion;
                            genargs.UID = ConnectedDevices[k].UnitID;
                            // CID 0 marks this as the generated-report event rather than a key.
                            genargs.CID = 0;
                            genargs.PIEHandle = ConnectedDevices[k].PieHandle;
                            genargs.PressState = false;                                //Always false for generated reports
                            genargs.GeneratedData = isGenerateReport;
                            genargs.TimeStamp = timestamp;
                            genargs.NumLockState = numLockState;
                            genargs.CapsLockState = capsLockState;
                            genargs.ScrollLockState = scrollLockState;
                            genargs.ButtonStates = GetButtonStates(newData, k);
                            if (GenerateReportData != null)
                                GenerateReportData(genargs);
                        }

                        // Bytes 3..6 carry the key bits. In each byte, only bits 0..3 map to CIDs,
                        // four per byte, giving 1001..1016. Byte 4 bit 2, for example, gives
                        // curbutton 10 and CID 1007.
                        int bytecount = 4; //data bytes
                        int bitsperbyte = 8;
                        for (int bytecnt = 0; bytecnt < bytecount; bytecnt++)
                        {
                            for (int bitcnt = 0; bitcnt < bitsperbyte; bitcnt++)
                            {
                                // Math.Pow returns a double, which is cast back to the int masks
                                // 1, 2, 4 up to 128.
                                int mask = (int)Math.Pow(2, bitcnt);
                                int curbutton = (bitsperbyte * bytecnt) + bitcnt;

                                byte mybyte = (byte)(newData[bytecnt + 3] & mask);
                                byte lastbyte = (byte)(ConnectedDevices[k].lastdata[bytecnt + 3] & mask);
                                int buttone = 0;

                                // Edge codes: 1 is a new press, 2 still held, 3 released, 0 still
                                // up. Only codes 1 and 3 raise ButtonChange; GetButtonStates
                                // reports all four.
                                if (mybyte != 0x00 && lastbyte == 0x00)
                                {
                                    buttone = 1;
                                }
                                else if (mybyte != 0x00 && lastbyte != 0x00)
                                {
                                    buttone = 2;
                                }
                                else if (mybyte == 0x00 && lastbyte != 0x00)
                                {
                                    buttone = 3;
                                }

                                int pid = ConnectedDevices[k].Pid;
                                int oemver = ConnectedDevices[k].OEMVersion;
                                int uid = ConnectedDevices[k].UnitID;
                                int button = 0;

                                // Bits 4..7 of each byte hit no case. A change in one of those
                                // bits is still reported, with CID 0.
                                switch (curbutton)
                                {
                                    case 0:
                                        button = 1001;
                                        break;
                                    case 1:
                                        button = 1002;
                                        break;
                                    case 2:
                                        button = 1003;
                                        break;
                                    case 3:
                                        button = 1004;
                                        break;
                                    case 8:
                                        button = 1005;
                                        break;
                                    case 9:
                                        button = 1006;
                                        break;
                                    case 10:
                                        button = 1007;
                                        break;
                                    case 11:
                                        button = 1008;
                                        break;
                                    case 16:
                                        button = 1009;
                                        break;
                                    case 17:
                                        button = 1010;
                                        break;
                                    case 18:
                                        button = 1011;
                                        break;
                                    case 19:
                                        button = 1012;
                                        break;
                                    case 24:
                                        button = 1013;
                                        break;
                                    case 25:
                                        button = 1014;
                                        break;
                                    case 26:
                                        button = 1015;
                                        break;
                                    case 27:
                                        button = 1016;
                                        break;
                                }

                                if (buttone == 1)//press
                                {
                                    bool alt = false;
                                    bool control = false;
                                    bool shift = false;
                                    if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                        alt = true;
                                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                        control = true;
                                    if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                        shift = true;

                                    XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                    args.PID = pid;
                                    args.OEMVersionID = oemver;
                                    args.UID = uid;
                                    args.CID = button;
                                    args.PIEHandle = ConnectedDevices[k].PieHandle;
                                    args.PressState = true;
                                    args.GeneratedData = isGenerateReport;
                                    args.TimeStamp = timestamp;
                                    args.NumLockState = numLockState;
                                    args.CapsLockState = capsLockState;
                                    args.ScrollLockState = scrollLockState;
                                    args.ButtonStates = GetButtonStates(newData, k);
                                    if (ButtonChange != null)
                                        ButtonChange(args);
                                }
                                if (buttone == 3)//release
                                {
                                    bool alt = false;
                                    bool control = false;
                                    bool shift = false;
                                    if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                        alt = true;
                                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                        control = true;
                                    if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                        shift = true;

                                    XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                    args.PID = pid;
                                    args.OEMVersionID = oemver;
                                    args.UID = uid;
                                    args.CID = button;
                                    args.PIEHandle = ConnectedDevices[k].PieHandle;
                                    args.PressState = false;
                                    args.GeneratedData = isGenerateReport;
                                    args.TimeStamp = timestamp;
                                    args.NumLockState = numLockState;
                                    args.CapsLockState = capsLockState;
                                    args.ScrollLockState = scrollLockState;
                                    args.ButtonStates = GetButtonStates(newData, k);
                                    if (ButtonChange != null)
                                        ButtonChange(args);
                                }
                            }
                        }

                        // after all changes have been identified, save the last data sent

                        for (int i = 0; i < devices[pieindex].ReadLength; i++)
                        {
                            // Copies ReadLength bytes, which matches the length of lastdata set in
                            // Enumerate. This copy must follow all the comparisons above, or each
                            // report would be compared with itself.
                            ConnectedDevices[k].lastdata[i] = newData[i];
                        }
                        ConnectedDevices[k].UnitID = newData[1];
                    }
                }
            }
        }
        
        #endregion

        #region Utilities
        /// <summary>
        /// Initializes HID USB device interface and enumerates all recognized X-keys devices. Plugin events are raised for devices
        /// that were not found in the previous enumeration.
        /// </summary>
        public void Enumerate()
        {
            // Steps: remember the previous entries and close their interfaces, re-enumerate all
            // PIE devices, open the candidates that pass the PID and OEM filters, ask each for its
            // unit ID and drop those failing the UID filter, build the new ConnectedDevices, and
            // raise DevicePlug for entries absent from the previous list. The method blocks while
            // it waits for each unit's reply.
            List<int> tempdeviceindexes = new List<int>();

            // Setup temporary device tracking
            VALID_DEVICES[] tempdevices = null;
            // firstenum stays true when there was no previous list or it was empty. That
            // suppresses plug events below unless IsPluginEnum was set by an arrival message.
            Boolean firstenum = false;
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() > 0)
                {
                    tempdevices = new VALID_DEVICES[ConnectedDevices.Count()];
                    Array.Resize(ref tempdevices, ConnectedDevices.Count());

                    for (int i = 0; i < ConnectedDevices.Count(); i++)
                    {
                        if (ConnectedDevices[i].PieHandle != -1)
                        {
                            // Only the four identity fields are kept, because they are what the
                            // new entries are matched against.
                            tempdevices[i].PieHandle = ConnectedDevices[i].PieHandle;
                            tempdevices[i].Pid = ConnectedDevices[i].Pid;
                            tempdevices[i].UnitID = ConnectedDevices[i].UnitID;
                            tempdevices[i].OEMVersion = ConnectedDevices[i].OEMVersion;
                            // Each interface opened before is closed ahead of EnumeratePIE; units
                            // still present are opened again below.
                            devices[tempdevices[i].PieHandle].CloseInterface();
                        }
                        else
                        {
                            tempdevices[i].PieHandle = -1;
                            tempdevices[i].Pid = -1;
                            tempdevices[i].UnitID = -1;
                            tempdevices[i].OEMVersion = -1;
                        }
                    }
                }
                else
                {
                    firstenum = true;
                }
            }
            else
            {
                firstenum = true;
            }
            //clear old array
            ConnectedDevices = null;

            // Start enumerating
            devices = PIEDevice.EnumeratePIE();

            // With no devices found, ConnectedDevices stays null and no event is raised, so any
            // index a caller still holds is out of range afterwards.
            if (devices.Length == 0) return;        // no devices found

            // Find X-keys devices
            for (int i = 0; i < devices.Length; i++)
            {
                // Candidates must report usage page 0x000C, the Consumer page of the HID usage
                // tables, and a nonzero WriteLength, since every command writes a buffer of that
                // length.
                if ((devices[i].HidUsagePage == 0x000C) && (devices[i].WriteLength > 0))
                {
                    if ((TargetProductID == -1) || (TargetProductID == devices[i].Pid))
                    {
                        // The arrival loop in MessageSnooper stops once this is set. It is set
                        // before the OEM and UID checks, so a unit excluded by those filters still
                        // ends the retries.
                        if(expectedPID == devices[i].Pid)
                            EnumerationSuccess = true;
                        if ((TargetOEMVersionID == -1) || (TargetOEMVersionID == devices[i].Version))
                        {
                            // Accepts the seven PIDs 0x524..0x52A. Each accepted unit is opened
                            // with SetupInterface and gets suppressDuplicateReports set to false.
                            switch (devices[i].Pid)
                            {
                                case 0x524:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16 
                                case 0x525:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16D12
                                case 0x526:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16JS12
                                case 0x527:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16M12
                                case 0x528:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16DM12
                                case 0x529:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16DM12_1
                                case 0x52A:
                                    tempdeviceindexes.Add(i);
                                    devices[i].SetupInterface();
                                    devices[i].suppressDuplicateReports = false;
                                    break; //K16DMJS12
                            }
                        }
                    }
                }
            }

            // check newly found devices to see if they are in the previous list and move to a new list
            List<int> DeviceLists = new List<int>();
            // Parallel lists that share one index: device index, unit ID, firmware byte and lock
            // flag for each unit that passes the UID filter.
            List<int> DeviceListUIDs = new List<int>();
            List<int> DevicesListOEM = new List<int>();
            List<Boolean> DevicesLocked = new List<bool>();

            if (tempdeviceindexes.Count > 0)
            {
                for (int i = 0; i < tempdeviceindexes.Count(); i++)
                {
                    int uid = -1;
                    int firmwareversion = -1;
                    Boolean islocked = false;

                    int index = tempdeviceindexes[i];

                    //Get unit ID

                    byte[] tempwritedata = new byte[devices[index].WriteLength];

                    for (int j = 0; j < devices[index].WriteLength; j++)
                    {
                        tempwritedata[j] = 0x00;
                    }

                    tempwritedata[0] = 0x00;
                    // Command 0xD6 is sent with the other bytes zero. The reply is recognised by
                    // 0xD6 echoed in byte 2.
                    tempwritedata[1] = 0xD6;

                    // The write is repeated for as long as WriteData returns
                    // PIEDEVICE_NOT_CONNECTED, with no retry limit.
                    int returnvalue = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    while (returnvalue == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        returnvalue = devices[index].WriteData(tempwritedata);

                    byte[] temp = null;

                    int readcnt = 0;

                    temp = new byte[80];
                    temp[1] = 0x00;

                    int tempret = devices[index].BlockingReadData(ref temp, 100);

                    // Keeps reading while reports other than the 0xD6 reply arrive or the
                    // interface is claimed. Each try adds 1 to readcnt and a claimed result adds
                    // 99 more. The loop gives up after 1001 ordinary reports or 11 claimed
                    // results, and any other nonzero result ends it at once. After giving up, the
                    // values below come from whatever temp last held.
                    while ((tempret == 0 && temp[2] != 0xD6) || tempret == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
                    {
                        if (tempret == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
                        {
                            readcnt = readcnt + 99;
                        }
                        readcnt++;
                        if (readcnt > 1000)
                        {
                            break;
                        }

                        tempret = devices[index].BlockingReadData(ref temp, 100);
                    }

                    // Byte 1 of the reply is taken as the unit ID, and byte 11 is stored as
                    // FirmwareVersion.
                    uid = temp[1];
                    firmwareversion = temp[11];

                    // The lock flag comes from the top nibble of the last report byte. 0xF3 gives
                    // locked, 0x03 unlocked, and a mixed nibble such as 0x53 leaves the default
                    // false.
                    if ((temp[devices[index].ReadLength - 1] & 0xF0) == 0xF0)
                    {
                        islocked = true;
                    }
                    else if ((temp[devices[index].ReadLength - 1] & 0xF0) == 0x00)
                    {
                        islocked = false;
                    }

                    // A unit whose ID fails TargetUnitID is closed again at once, so it cannot be
                    // addressed until the filter changes.
                    if ((TargetUnitID == -1) || (TargetUnitID == uid))
                    {
                        //Add Device to Temporary list;

                        DeviceLists.Add(tempdeviceindexes[i]);
                        DeviceListUIDs.Add(uid);
                        DevicesListOEM.Add(firmwareversion);
                        DevicesLocked.Add(islocked);

                    }
                    else
                    {
                        //Close out a device if it is connected but not used because of targetuid

                        devices[index].CloseInterface();
                    }
                }
            }

            // Update if any devices are found
            if (DeviceLists.Count() > 0)
            {
                // ConnectedDevices is rebuilt from scratch. Its order follows the order in
                // devices, not the order of the previous list.
                ConnectedDevices = new VALID_DEVICES[DeviceLists.Count()];

                for (int i = 0; i < DeviceLists.Count(); i++)
                {
                    ConnectedDevices[i].PieHandle = DeviceLists[i];
                    ConnectedDevices[i].Pid = devices[DeviceLists[i]].Pid;
                    // Negative Version values are shifted into 0..65535: -1 becomes 65535 and
                    // -32768 becomes 32768.
                    int OEMver = devices[DeviceLists[i]].Version;
                    if (OEMver < 0)
                    {
                        OEMver = 0x10000 + OEMver;
                    }
                    ConnectedDevices[i].OEMVersion = OEMver;
                    ConnectedDevices[i].ReadLength = devices[DeviceLists[i]].ReadLength;
                    ConnectedDevices[i].WriteLength = devices[DeviceLists[i]].WriteLength;
                    ConnectedDevices[i].ProductString = devices[DeviceLists[i]].ProductString;

                    // lastdata starts as ReadLength zero bytes, so keys already held show as
                    // presses in the first polled report.
                    ConnectedDevices[i].lastdata = new byte[ConnectedDevices[i].ReadLength];
                    for (int j = 0; j < ConnectedDevices[i].ReadLength; j++)
                    {
                        ConnectedDevices[i].lastdata[j] = 0x00;
                    }

                    ConnectedDevices[i].UnitID = DeviceListUIDs[i];
                    ConnectedDevices[i].FirmwareVersion = DevicesListOEM[i];
                    ConnectedDevices[i].IsDeviceLock = DevicesLocked[i];

                    // Registers this instance for the device's error callbacks; this is how a
                    // removal reaches HandlePIEHidError.
                    devices[ConnectedDevices[i].PieHandle].SetErrorCallback(this);
                }



                // Plug events are skipped only for a first enumeration not started by an arrival
                // message. IsPluginEnum is cleared here, so it covers a single enumeration that
                // finds units.
                if (firstenum == false || IsPluginEnum == true)
                {
                    IsPluginEnum = false;
                    // go through and flag new items, as to not resend PluginEvents for already eixsting devices
                    for (int i = 0; i < DeviceLists.Count(); i++)
                    {
                        int PID = ConnectedDevices[i].Pid;
                        int UID = ConnectedDevices[i].UnitID;
                        int OEM = ConnectedDevices[i].OEMVersion;
                        int index = ConnectedDevices[i].PieHandle;
                        Boolean foundinlastlist = false;

                        if (tempdevices != null)
                        {
                            for (int j = 0; j < tempdevices.Count(); j++)
                            {
                                // All four fields must match an old entry, including the index in
                                // devices. If re-enumeration moves a unit to another index, it
                                // gets DevicePlug again.
                                if (PID == tempdevices[j].Pid && UID == tempdevices[j].UnitID && OEM == tempdevices[j].OEMVersion && index == tempdevices[j].PieHandle)
                                {
                                    foundinlastlist = true;
                                    break;
                                }
                            }
                        }

                        if (foundinlastlist == false)
                        {
                            //Send Plugin Event
                            XKeyPlugEventArgs args = new XKeyPlugEventArgs();
                            args.PID = PID;
                            args.UID = UID;
                            args.OEMVersionID = OEM;
                            args.PIEHandle = index;
                            OnDevicePlug(args);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the Unit ID (UID) for the selected device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="UID">New Unit ID (0 - 255).</param>
        public void SetDeviceUID(int ConnectedDeviceIndex, int UID)
        {
            // Clamps UID to 0..255 before the checks, so 300 is sent as 255 and -4 as 0.
            if (UID > 255)
            {
                UID = 255;
            }

            if (UID < 0)
            {
                UID = 0;
            }


            // Guard chain shared by the command methods. Nothing happens when ConnectedDevices is
            // null, when the index is out of range, when the entry fails any target filter, or
            // when its PieHandle is -1 after removal. Each check returns silently, so a call on a
            // missing or filtered unit neither writes nor reports anything.
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Buffers are sized to the device's WriteLength and zeroed, so unused bytes go out
                // as 0. Index 0 stays 0, and index 1 carries this method's command value.
                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xBD;
                writeData[2] = (byte)UID;

                // Repeats without a limit while WriteData returns PIEDEVICE_NOT_CONNECTED, so a
                // unit that keeps giving that result blocks the caller. Any other result ends the
                // loop.
                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while(retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);

                // Only a zero result updates the stored UnitID, and the next polled report's byte
                // 1 refreshes it either way. If TargetUnitID is set, the new ID no longer matches
                // it, and later calls on this entry return early.
                if (retval == 0)
                {
                    ConnectedDevices[ConnectedDeviceIndex].UnitID = UID;
                }
                
            }

        }
        /// <summary>
        /// Sets the OEM Version ID for the selected device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="OEMID">New OEM Version ID (0 - 65535)</param>
        /// <param name="Reboot">Specify whether to reboot immediately.</param>
        public void SetOEMVersionID(int ConnectedDeviceIndex, int OEMID, bool Reboot)
        {
            // Clamps to 0..65535 so the value fits the two bytes written below.
            if (OEMID > 65535)
            {
                OEMID = 65535;
            }

            if (OEMID < 0)
            {
                OEMID = 0;
            }

            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC3;
                // The value is split little-endian: 0x1234 is sent as 0x34 in byte 2 and 0x12 in
                // byte 3.
                writeData[2] = (byte)(OEMID & 0xFF);
                writeData[3] = (byte)((OEMID >> 8) & 0xFF);

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);

                // The stored OEMVersion changes only on a zero result. If TargetOEMVersionID is
                // set, the entry then fails that filter, and later calls on it return early.
                if (retval == 0)
                {
                    ConnectedDevices[ConnectedDeviceIndex].OEMVersion = OEMID;
                }

                // The reboot request reuses the buffer, resets bytes 2 and 3, and is sent whether
                // or not the first write succeeded.
                if (Reboot)
                {
                    writeData[0] = 0x00;
                    writeData[1] = 0xEE;
                    writeData[2] = 0x00;
                    writeData[3] = 0x00;

                    retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        retval = devices[index].WriteData(writeData);
                }
            }
        }
        /// <summary>
        /// Changes the state of the red indicator on the selected X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="State">0=off, 1=on, 2=slow flash</param>
        public void SetRedIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB3;
                // Byte 2 selects the indicator, 7 here and 6 in SetGreenIndicator, and byte 3
                // carries its state.
                writeData[2] = 0x07;

                // State values other than 0, 1 and 2 leave byte 3 at 0, the same byte that State 0
                // sends.
                if (State == 1)
                {
                    writeData[3] = 0x01;
                }
                else if (State == 0)
                {
                    writeData[3] = 0x00;
                }
                else if (State == 2)
                {
                    writeData[3] = 0x02;
                }

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Changes the state of the green indicator on the selected X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="State">0=off, 1=on, 2=slow flash</param>
        public void SetGreenIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB3;
                // Same layout as SetRedIndicator, with 6 in byte 2.
                writeData[2] = 0x06;

                // State 2, for example, writes 0x02 in byte 3, while State 5 falls through and
                // leaves 0x00.
                if (State == 1)
                {
                    writeData[3] = 0x01;
                }
                else if (State == 0)
                {
                    writeData[3] = 0x00;
                }
                else if (State == 2)
                {
                    writeData[3] = 0x02;
                }

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }


        /// <summary>
        /// Sends Multimedia report from the selected X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="MMCodeHigh">high byte (as hex string) of the MM code to send.</param>
        /// <param name="MMCodeLow">low byte (as hex string) of the MM code to send.</param>
        public void SendMultimedia(int ConnectedDeviceIndex, string MMCodeHigh, string MMCodeLow)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                // Byte 0 stays 0 from the zero fill, as in the other commands.
                writeData[1] = 0xE1;

                // The low byte goes before the high byte: MMCodeHigh "00" and MMCodeLow "E9" send
                // 0xE9 and then 0x00. HexToBin throws for non-hex text, which happens after the
                // guards have passed.
                writeData[2] = HexToBin(MMCodeLow);
                writeData[3] = HexToBin(MMCodeHigh);

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }

        /// <summary>
        /// Trims whitespace, parses the text as base 16 and truncates the result to a byte. " 1F "
        /// gives 31, and "1FF" gives 511, which the cast turns into 255. Non-hex characters make
        /// Convert.ToInt32 throw FormatException, and a null string throws in Trim.
        /// </summary>
        public static byte HexToBin(string value)
        {
            value = value.Trim();

            return (byte)Convert.ToInt32(value, 16);
        }

        /// <summary>
        /// Sends Multimedia Power Down Sleep Wake report from the selected X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="PowerDnSleepWake">0x00=do nothing, 0x01=Power Off, 0x02=Sleep, 0x03=Wake.</param>
        public void SendMultimediaPower(int ConnectedDeviceIndex, int PowerDnSleepWake)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[1] = 0xE2;

                // The request code is cast to a byte without a range check; 2 is sent as 0x02, and
                // so is 258.
                writeData[2] = (byte)PowerDnSleepWake;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sends a string to be displayed on a row of the LCD of the selected device.  Positions not covered by the message
        /// are filled with spaces.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="Row">1-4 - depending on row of LCD.</param>
        /// <param name="Backlightstate">0 - turn off backlight, 1 - turn on backlight.</param>
        /// <param name="Message">string to be displayed.</param>
        public void SetLCDRow(int ConnectedDeviceIndex, int Row, int Backlightstate, String Message)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xCE;

                // Row and backlight values are cast to bytes without range checks.
                writeData[2] = (byte)Row;
                writeData[3] = (byte)Backlightstate;
                // Positions 4..19 are filled with 0x20 first, so a short message is padded with
                // spaces; "Hi" sends 'H', 'i' and 14 spaces. WriteLength must be at least 20 for
                // these indices.
                for (int i = 4; i < 20; i++)
                {
                    writeData[i] = 0x20;
                }

                // Characters past the 16 display positions are dropped.
                for (int i = 0; i < Message.Length && i < 16; i++)
                {
                    // Each UTF-16 char keeps only its low 8 bits. 'é' (0xE9) is sent as 0xE9,
                    // while '€' (0x20AC) is sent as 0xAC. A null Message throws here.
                    writeData[i + 4] = (byte)Message[i];
                }

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }

        /// <summary>
        /// Sets the mode the selected X-keys LCD device reboots into.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="RebootToKVM">True - device reboots to KVM mode, False - device reboots to default mode.</param>
        public void SetKVMRebootMode(int ConnectedDeviceIndex, bool RebootToKVM)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                // Only the mode byte is written, with no reboot request. RebootDevice, or
                // SetOEMVersionID with Reboot set, sends that.
                byte val = 0x00;
                if (RebootToKVM == true)
                {
                    val = 0x07;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC4;
                writeData[2] = val;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sets the state of a backlight on the selected X-keys LCD device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="ButtonID">1 - 16 (matching shaded area behind buttons).</param>
        /// <param name="Bank">0 - first bank of backlights, 1 - second bank of backlights.</param>
        /// <param name="State">0 - off, 1 - on, 2 - strobe.</param>
        public void SetBacklightLED(int ConnectedDeviceIndex, int ButtonID, int Bank, int State)
        {
            // ButtonID 1..16 maps to position 0..15. Any other ID leaves position at 0, but the
            // range check before the write then skips the command.
            int position = 0;
            if (ButtonID == 1)
            {
                position = 0;
            }
            if (ButtonID == 2)
            {
                position = 1;
            }
            if (ButtonID == 3)
            {
                position = 2;
            }
            if (ButtonID == 4)
            {
                position = 3;
            }
            if (ButtonID == 5)
            {
                position = 4;
            }
            if (ButtonID == 6)
            {
                position = 5;
            }
            if (ButtonID == 7)
            {
                position = 6;
            }
            if (ButtonID == 8)
            {
                position = 7;
            }
            if (ButtonID == 9)
            {
                position = 8;
            }
            if (ButtonID == 10)
            {
                position = 9;
            }
            if (ButtonID == 11)
            {
                position = 10;
            }
            if (ButtonID == 12)
            {
                position = 11;
            }
            if (ButtonID == 13)
            {
                position = 12;
            }
            if (ButtonID == 14)
            {
                position = 13;
            }
            if (ButtonID == 15)
            {
                position = 14;
            }
            if (ButtonID == 16)
            {
                position = 15;
            }


            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                // Bank 1 adds 16, and any other Bank value is treated as the first bank. ButtonID
                // 5 in bank 1, for example, gives position 4 + 16 = 20.
                if (Bank == 1)
                {
                    position = position + 16;
                }


                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                // An invalid State or ButtonID sends nothing and reports no error, even though the
                // guards above passed.
                if (State >= 0 && State <= 2 && ButtonID >= 1 && ButtonID <= 16)
                {
                    writeData[1] = 0xB5;
                    writeData[2] = (byte)position;
                    writeData[3] = (byte)State;

                    int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        retval = devices[index].WriteData(writeData);
                }

            }
        }

        /// <summary>
        /// Sets the intensity level of both banks of backlights.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="Bank1Intensity">intensity of the first bank, 0 = off.</param>
        /// <param name="Bank2Intensity">intensity of the second bank, 0 = off.</param>
        public void SetBacklightIntensity(int ConnectedDeviceIndex, int Bank1Intensity, int Bank2Intensity)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xBB;
                // Intensities are truncated to bytes without clamping, so 300 is sent as 44.
                writeData[2] = (byte)Bank1Intensity;
                writeData[3] = (byte)Bank2Intensity;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sets the strobe speed of the backlights.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="Frequency">A value between 0x00 and 0xFF, inversely proportional to the flash speed, the higher the value, the slower the flash.</param>
        public void SetFlashFrequency(int ConnectedDeviceIndex, int Frequency)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB4;
                // Truncated the same way, so 256 is sent as 0 and 511 as 255.
                writeData[2] = (byte)Frequency;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Saves the backlight state (e.g., Lit, not lit, strobed) of each button backlight to the device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        public void SaveBacklightState(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC7;
                writeData[2] = 0x01;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }

        /// <summary>
        /// Generates an input report containing all the current states of the switches and indicators, regardless of
        /// whether there was a change to their state(s).
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        public void GenerateReport(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                // Only the request is written here. Any report the unit sends back is read later
                // by timer1_Tick, which raises GenerateReportData when byte 2 is 2 or 3.
                writeData[1] = 0xB1;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sets the security key (K0,K1,K2,K3) of the selected X-keys device.  Values out of range are rejected with a warning.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="K0">A value between 0x01 and 0xFE.</param>
        /// <param name="K1">A value between 0x01 and 0xFE.</param>
        /// <param name="K2">A value between 0x01 and 0xFE.</param>
        /// <param name="K3">A value between 0x01 and 0xFE.</param>
        public void SetSecurityKey(int ConnectedDeviceIndex , byte K0, byte K1, byte K2, byte K3)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                // Keys of 0x00 or 0xFF are rejected before any write; K0 = 0, for example, shows
                // the warning and returns with nothing sent. This range check runs before the
                // PieHandle check.
                if ((K0 < 0x01 || K0 > 0xFE) || (K1 < 0x01 || K1 > 0xFE) || (K2 < 0x01 || K2 > 0xFE) || (K3 < 0x01 || K3 > 0xFE))
                {
                    // A temporary top-most form owns the message box so the box appears above
                    // other windows, and the form is disposed once the box closes. The modal box
                    // blocks the calling thread until it is dismissed.
                    Form myform = new Form();
                    myform.TopMost = true;
                    myform.TopLevel = true;
                    MessageBox.Show(myform, "The 4 entered K bytes must be between 1 and 254", "Out Of Range", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    myform.Dispose();
                    return;
                }

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC0;

                writeData[2] = K0;
                writeData[3] = K1;
                writeData[4] = K2;
                writeData[5] = K3;

                // Repeats the write while WriteData returns 404 and ignores any other result.
                int retval = 404;
                while (retval == 404)
                    retval = devices[index].WriteData(writeData);
            }

        }
        /// <summary>
        /// Sends random numbers to the device and compares its answer with the one computed locally from K0,K1,K2,K3.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="K0">A value between 0x01 and 0xFE.</param>
        /// <param name="K1">A value between 0x01 and 0xFE.</param>
        /// <param name="K2">A value between 0x01 and 0xFE.</param>
        /// <param name="K3">A value between 0x01 and 0xFE.</param>
        /// <returns>True if the device's answer matches the passed key, False otherwise.</returns>
        public bool GetSecurityKey(int ConnectedDeviceIndex, byte K0, byte K1, byte K2, byte K3)
        {
            // Returns true only after a reply that echoes 0xC1 in byte 2 and whose bytes 3..6
            // equal the values DongleCheck2 derived from the keys and the same random values. A
            // failed guard, a -1 handle, or no matching reply all give false.
            bool retval = false;

            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                    return false;
                
                if (ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return false;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return false;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return false;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return false;

                RandomNumberGenerator RNG = RandomNumberGenerator.Create();
                byte[] randombytes = new byte[4];
                RNG.GetBytes(randombytes);

                // Maps each random byte into 1..253: 0 gives 1, 252 gives 253, 253 gives 1, and
                // 255 gives 1 + 2 = 3. Zero and the two top byte values never appear in the
                // challenge.
                Int32 rn0 = 1 + randombytes[0] % 253;
                Int32 rn1 = 1 + randombytes[1] % 253;
                Int32 rn2 = 1 + randombytes[2] % 253;
                Int32 rn3 = 1 + randombytes[3] % 253;


                Int32 outrn0, outrn1, outrn2, outrn3;

                // The expected answer is computed locally from the same four values that are sent
                // below, so a match shows the unit answered with the same key.
                PIEDevice.DongleCheck2(K0, K1, K2, K3, rn0, rn1, rn2, rn3, out outrn0, out outrn1, out outrn2, out outrn3);

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return false;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC1;   //Hw Key-in Cmd

                writeData[2] = (byte)rn0;
                writeData[3] = (byte)rn1;
                writeData[4] = (byte)rn2;
                writeData[5] = (byte)rn3;

                // Repeats the write while WriteData returns 404. Any other result, successful or
                // not, goes on to the read loop.
                int funcretval = 404;
                while (funcretval == 404)
                    funcretval = devices[index].WriteData(writeData);

                // Fixed 100-byte buffer; the loop below checks its byte 2 for the 0xC1 echo.
                byte[] readData = new byte[100];

                int readcnt = 0;

                int tempret = devices[index].BlockingReadData(ref readData, 100);

                // While waiting for the echo, ordinary reports with byte 2 in 0..3 are decoded as
                // in timer1_Tick and stored in lastdata, so key events during the challenge still
                // reach ButtonChange and later reports are compared with them. Reports with a
                // higher byte 2 are skipped. A result of 304 adds 99 to readcnt, so the wait ends
                // after 1001 ordinary reads or 11 such results, or at once on any other nonzero
                // result.
                while ((tempret == 0 && readData[2] != 0xC1) ||  tempret == 304)
                {
                    if (tempret == 0)
                    {
                        if (readData[2] == 0x00 || readData[2] == 0x01 || readData[2] == 0x02 || readData[2] == 0x03)
                        {
                            #region Generate Id
                            Boolean GeneratedData = false;
                            if (readData[2] == 0x02 || readData[2] == 0x03)
                                GeneratedData = true;

                            long TimeStamp = readData[32] * 0x1000000L + readData[33] * 0x10000 + readData[34] * 0x100 + readData[35];
                            ConnectedDevices[ConnectedDeviceIndex].UnitID = readData[1];
                            Boolean NumLockState = false;
                            Boolean CapsLockState = false;
                            Boolean ScrollLockState = false;

                            byte temp;
                            temp = (byte)(readData[7] & 0x01);
                            if (temp == 0x01)
                                NumLockState = true;
                            temp = (byte)(readData[7] & 0x02);
                            if (temp == 0x02)
                                CapsLockState = true;
                            temp = (byte)(readData[7] & 0x04);
                            if (temp == 0x04)
                                ScrollLockState = true;

                            if (readData[2] != ConnectedDevices[ConnectedDeviceIndex].lastdata[2])
                            {
                                temp = (byte)(readData[2] & 0x02);
                                if (temp == 0x00)
                                {
                                    bool pressstate = true;
                                    temp = (byte)(readData[2] & 0x01);
                                    if (temp == 0x00)
                                        pressstate = false;
                                    int pid = ConnectedDevices[ConnectedDeviceIndex].Pid;
                                    int oemver = ConnectedDevices[ConnectedDeviceIndex].OEMVersion;
                                    int uid = ConnectedDevices[ConnectedDeviceIndex].UnitID;
                                    int button = 1017;
                                    bool alt = false;
                                    bool control = false;
                                    bool shift = false;
                                    if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                        alt = true;
                                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                        control = true;
                                    if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                        shift = true;

                                    XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                    args.PID = pid;
                                    args.OEMVersionID = oemver;
                                    args.UID = uid;
                                    args.CID = button;
                                    args.PIEHandle = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                                    args.PressState = pressstate;
                                    args.GeneratedData = GeneratedData;
                                    args.TimeStamp = TimeStamp;
                                    args.ButtonStates = GetButtonStates(readData, ConnectedDeviceIndex);
                                    args.NumLockState = NumLockState;
                                    args.CapsLockState = CapsLockState;
                                    args.ScrollLockState = ScrollLockState;
                                    if (ButtonChange != null)
                                        ButtonChange(args);
                                }
                            }

                            if (GeneratedData)
                            {
                                bool alt = false;
                                bool control = false;
                                bool shift = false;
                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                    alt = true;
                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                    control = true;
                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                    shift = true;

                                XKeyEventArgs genargs = new XKeyEventArgs(alt, control, shift);
                                genargs.PID = ConnectedDevices[ConnectedDeviceIndex].Pid;
                                genargs.OEMVersionID = ConnectedDevices[ConnectedDeviceIndex].OEMVersion;
                                genargs.UID = ConnectedDevices[ConnectedDeviceIndex].UnitID;
                                genargs.CID = 0;
                                genargs.PIEHandle = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                                genargs.PressState = false;                                //Always false for generated reports
                                genargs.GeneratedData = GeneratedData;
                                genargs.TimeStamp = TimeStamp;
                                genargs.NumLockState = NumLockState;
                                genargs.CapsLockState = CapsLockState;
                                genargs.ScrollLockState = ScrollLockState;
                                genargs.ButtonStates = GetButtonStates(readData, ConnectedDeviceIndex);
                                if (GenerateReportData != null)
                                    GenerateReportData(genargs);
                            }

                            int bytecount = 4; //data bytes
                            int bitsperbyte = 8;
                            for (int bytecnt = 0; bytecnt < bytecount; bytecnt++)
                            {
                                for (int bitcnt = 0; bitcnt < bitsperbyte; bitcnt++)
                                {
                                    int mask = (int)Math.Pow(2, bitcnt);
                                    int curbutton = (bitsperbyte * bytecnt) + bitcnt;

                                    byte mybyte = (byte)(readData[bytecnt + 3] & mask);
                                    byte lastbyte = (byte)(ConnectedDevices[ConnectedDeviceIndex].lastdata[bytecnt + 3] & mask);
                                    int buttone = 0;

                                    if (mybyte != 0x00 && lastbyte == 0x00)
                                    {
                                        buttone = 1;
                                    }
                                    else if (mybyte != 0x00 && lastbyte != 0x00)
                                    {
                                        buttone = 2;
                                    }
                                    else if (mybyte == 0x00 && lastbyte != 0x00)
                                    {
                                        buttone = 3;
                                    }

                                    int pid = ConnectedDevices[ConnectedDeviceIndex].Pid;
                                    int oemver = ConnectedDevices[ConnectedDeviceIndex].OEMVersion;
                                    int uid = ConnectedDevices[ConnectedDeviceIndex].UnitID;
                                    int button = 0;

                                    switch (curbutton)
                                    {
                                        case 0:
                                            button = 1001;
                                            break;
                                        case 1:
                                            button = 1002;
                                            break;
                                        case 2:
                                            button = 1003;
                                            break;
                                        case 3:
                                            button = 1004;
                                            break;
                                        case 8:
                                            button = 1005;
                                            break;
                                        case 9:
                                            button = 1006;
                                            break;
                                        case 10:
                                            button = 1007;
                                            break;
                                        case 11:
                                            button = 1008;
                                            break;
                                        case 16:
                                            button = 1009;
                                            break;
                                        case 17:
                                            button = 1010;
                                            break;
                                        case 18:
                                            button = 1011;
                                            break;
                                        case 19:
                                            button = 1012;
                                            break;
                                        case 24:
                                            button = 1013;
                                            break;
                                        case 25:
                                            button = 1014;
                                            break;
                                        case 26:
                                            button = 1015;
                                            break;
                                        case 27:
                                            button = 1016;
                                            break;
                                    }

                                    if (buttone == 1)//press
                                    {
                                        bool alt = false;
                                        bool control = false;
                                        bool shift = false;
                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                            alt = true;
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                            control = true;
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                            shift = true;

                                        XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                        args.PID = pid;
                                        args.OEMVersionID = oemver;
                                        args.UID = uid;
                                        args.CID = button;
                                        args.PIEHandle = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                                        args.PressState = true;
                                        args.GeneratedData = GeneratedData;
                                        args.TimeStamp = TimeStamp;
                                        args.NumLockState = NumLockState;
                                        args.CapsLockState = CapsLockState;
                                        args.ScrollLockState = ScrollLockState;
                                        args.ButtonStates = GetButtonStates(readData, ConnectedDeviceIndex);
                                        if (ButtonChange != null)
                                            ButtonChange(args);
                                    }
                                    if (buttone == 3)//release
                                    {
                                        bool alt = false;
                                        bool control = false;
                                        bool shift = false;
                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                            alt = true;
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                            control = true;
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                            shift = true;

                                        XKeyEventArgs args = new XKeyEventArgs(alt, control, shift);
                                        args.PID = pid;
                                        args.OEMVersionID = oemver;
                                        args.UID = uid;
                                        args.CID = button;
                                        args.PIEHandle = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                                        args.PressState = false;
                                        args.GeneratedData = GeneratedData;
                                        args.TimeStamp = TimeStamp;
                                        args.NumLockState = NumLockState;
                                        args.CapsLockState = CapsLockState;
                                        args.ScrollLockState = ScrollLockState;
                                        args.ButtonStates = GetButtonStates(readData, ConnectedDeviceIndex);
                                        if (ButtonChange != null)
                                            ButtonChange(args);
                                    }
                                }
                            }

                            #endregion

                            // Copies devices[index].ReadLength bytes from the 100-byte buffer into
                            // this entry's lastdata.
                            for (int i = 0; i < devices[index].ReadLength; i++)
                            {
                                ConnectedDevices[ConnectedDeviceIndex].lastdata[i] = readData[i];
                            }
                        }
                    }

                    if (tempret == 304)
                    {
                        readcnt = readcnt + 99;
                    }
                    readcnt++;
                    if (readcnt > 1000)
                    {
                        break;
                    }

                    tempret = devices[index].BlockingReadData(ref readData, 100);
                }

                // A timeout or read error leaves retval false; only a final 0xC1 echo reaches the
                // comparison.
                if (tempret == 0 && readData[2] == 0xC1)
                    {
                        // myretval records any mismatch among the four answer bytes, so retval
                        // becomes true only when all four match.
                        Boolean myretval = false;
                        if (outrn0 != readData[3])
                        {
                            myretval = true;
                        }

                        if (outrn1 != readData[4])
                        {
                            myretval = true;
                        }

                        if (outrn2 != readData[5])
                        {
                            myretval = true;
                        }

                        if (outrn3 != readData[6])
                        {
                            myretval = true;
                        }


                        if (myretval == false)
                        {
                            retval = true;
                        }
                        else
                        {
                            retval = false;
                        }
                    }
            }

            return retval;
        }

        /// <summary>
        /// Controls which bank of backlights is affected in a Set operation, and specifies which of the 4 rows will be affected.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="Bank">specifies Bank 1(0) or Bank 2(1).</param>
        /// <param name="Row1">specifies whether to insert row 1 of the backlights into the selected bank.</param>
        /// <param name="Row2">specifies whether to insert row 2 of the backlights into the selected bank.</param>
        /// <param name="Row3">specifies whether to insert row 3 of the backlights into the selected bank.</param>
        /// <param name="Row4">specifies whether to insert row 4 of the backlights into the selected bank.</param>
        public void SetRowsOfBacklights(int ConnectedDeviceIndex, int Bank, Boolean Row1, Boolean Row2, Boolean Row3, Boolean Row4)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Builds a 4-bit mask from a binary string with Row4 as the highest bit. Row1 and
                // Row3 true give "0101", which is 5; all four true give 15.
                byte baseRow = 0x00;
                string temp = "";
                if (Row4 == true)
                {
                    temp = temp + "1";
                }
                else
                {
                    temp = temp + "0";
                }
                if (Row3 == true)
                {
                    temp = temp + "1";
                }
                else
                {
                    temp = temp + "0";
                }
                if (Row2 == true)
                {
                    temp = temp + "1";
                }
                else
                {
                    temp = temp + "0";
                }
                if (Row1 == true)
                {
                    temp = temp + "1";
                }
                else
                {
                    temp = temp + "0";
                }
                baseRow = Convert.ToByte(temp, 2);


                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB6;
                // Bank is cast to a byte and sent unchecked. SetAllBlue and SetAllRed use this
                // same command with bank 0 or 1 and a mask of 0xFF.
                writeData[2] = (byte)Bank;
                writeData[3] = baseRow;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Toggles the backlights on the selected X-keys LCD device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        public void ToggleBacklights(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB8;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }

        /// <summary>
        /// Sets (True) or Sets Off (False) all the backlights of the first bank on the selected X-keys LCD device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="OnOff">True = Set on, False = Set off.</param>
        public void SetAllBlue(int ConnectedDeviceIndex, bool OnOff)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // 0xFF sets all eight mask bits, while SetRowsOfBacklights sets at most the low
                // four. False sends 0x00 for bank 0.
                byte backlight = 0x00;
                if (OnOff == true)
                {
                    backlight = 0xFF;
                }

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB6;

                writeData[2] = 0x00;
                writeData[3] = backlight;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sets (True) or Sets Off (False) all the backlights of the second bank on the selected X-keys LCD device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="OnOff">True = Set on, False = Set off.</param>
        public void SetAllRed(int ConnectedDeviceIndex, bool OnOff)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Identical to SetAllBlue except that byte 2 selects bank 1.
                byte backlight = 0x00;
                if (OnOff == true)
                {
                    backlight = 0xFF;
                }

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xB6;

                writeData[2] = 0x01;
                writeData[3] = backlight;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sends a keystroke command to the PC, that will appear to come from the X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="LeftCtrl">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="LeftShift">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="LeftAlt">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="LeftGUI">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="RightCtrl">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="RightShift">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="RightAlt">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="RightGUI">sets the state of the Selected Key(s)' modifier key.</param>
        /// <param name="Hid1">six key scancodes set keys to press.</param>
        /// <param name="Hid2">six key scancodes set keys to press.</param>
        /// <param name="Hid3">six key scancodes set keys to press.</param>
        /// <param name="Hid4">six key scancodes set keys to press.</param>
        /// <param name="Hid5">six key scancodes set keys to press.</param>
        /// <param name="Hid6">six key scancodes set keys to press.</param>
        public void SendKeystrokes(int ConnectedDeviceIndex, Boolean LeftCtrl, Boolean LeftShift, Boolean LeftAlt, Boolean LeftGUI, Boolean RightCtrl, Boolean RightShift, Boolean RightAlt, Boolean RightGUI, byte Hid1, byte Hid2, byte Hid3, byte Hid4, byte Hid5, byte Hid6)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Modifiers are packed in the bit order of a USB HID keyboard modifier byte, from
                // Left Ctrl in bit 0 to Right GUI in bit 7. LeftShift with RightAlt gives 0x02 |
                // 0x40 = 0x42.
                byte mymask = 0;
                if (LeftCtrl == true)
                {
                    mymask = (byte)(mymask | 0x01);
                }
                if (LeftShift == true)
                {
                    mymask = (byte)(mymask | 0x02);
                }
                if (LeftAlt == true)
                {
                    mymask = (byte)(mymask | 0x04);
                }
                if (LeftGUI == true)
                {
                    mymask = (byte)(mymask | 0x08);
                }
                if (RightCtrl == true)
                {
                    mymask = (byte)(mymask | 0x10);
                }
                if (RightShift == true)
                {
                    mymask = (byte)(mymask | 0x20);
                }
                if (RightAlt == true)
                {
                    mymask = (byte)(mymask | 0x40);
                }
                if (RightGUI == true)
                {
                    mymask = (byte)(mymask | 0x80);
                }


                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xC9;
                writeData[2] = mymask;
                // Byte 3 stays 0, and the six key codes fill bytes 4..9, so WriteLength must be at
                // least 10.
                writeData[3] = 0x00;

                writeData[4] = Hid1;
                writeData[5] = Hid2;
                writeData[6] = Hid3;
                writeData[7] = Hid4;
                writeData[8] = Hid5;
                writeData[9] = Hid6;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sends a mouse command to the PC, that will appear to come from the X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="LeftButton">mouse button</param>
        /// <param name="RightButton">mouse button</param>
        /// <param name="CenterButton">mouse button</param>
        /// <param name="XButton1">mouse button</param>
        /// <param name="XButton2">mouse button</param>
        /// <param name="MouseX">horizontal mouse movement(2's compliment)</param>
        /// <param name="MouseY">vertical mouse movement(2's compliment)</param>
        /// <param name="WheelY">vertical wheel movement(2's compliment)</param>
        public void SendMouse(int ConnectedDeviceIndex, Boolean LeftButton, Boolean RightButton, Boolean CenterButton, Boolean XButton1, Boolean XButton2, byte MouseX, byte MouseY, byte WheelY)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Buttons occupy bits 0..4: Left 0x01, Right 0x02, Center 0x04, X1 0x08, X2 0x10.
                // Left with X2, for example, gives 0x11.
                byte mymask = 0;
                if (LeftButton == true)
                {
                    mymask = (byte)(mymask | 0x01);
                }
                if (RightButton == true)
                {
                    mymask = (byte)(mymask | 0x02);
                }
                if (CenterButton == true)
                {
                    mymask = (byte)(mymask | 0x04);
                }
                if (XButton1 == true)
                {
                    mymask = (byte)(mymask | 0x08);
                }
                if (XButton2 == true)
                {
                    mymask = (byte)(mymask | 0x10);
                }

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xCB;

                writeData[2] = mymask;
                // Movement bytes are two's-complement deltas, so 0xFF is -1 and 0x01 is +1. Byte 5
                // is left 0, and the wheel goes in byte 6.
                writeData[3] = MouseX;
                writeData[4] = MouseY;
                writeData[6] = WheelY;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Sends a joystick command to the PC, that will appear to come from the X-keys device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="JoystickX">main joystick X axis</param>
        /// <param name="JoystickY">main joystick Y axis</param>
        /// <param name="JoystickZrot">main joystick Z rotation axis</param>
        /// <param name="JoystickZ">main joystick Z axis</param>
        /// <param name="Slider">auxiliary on-board slider</param>
        /// <param name="Hat">auxiliary on-board "hat switch"</param>
        /// <param name="GameButtons">32 simulated game buttons</param>
        public void SendJoystick(int ConnectedDeviceIndex, byte JoystickX, byte JoystickY, byte JoystickZrot, byte JoystickZ, byte Slider, byte Hat, Boolean[] GameButtons)
        {

            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // GameButtons must hold at least 32 entries. A shorter array throws
                // IndexOutOfRangeException and null throws NullReferenceException, both after the
                // guards and before any write. Entries 0..7 go to bits 0..7 of byte 7, entries
                // 8..15 to byte 8, and so on up to byte 10.
                byte buttons1 = 0x00;
                byte buttons2 = 0x00;
                byte buttons3 = 0x00;
                byte buttons4 = 0x00;

                if (GameButtons[0] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x01);
                }
                if (GameButtons[1] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x02);
                }
                if (GameButtons[2] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x04);
                }
                if (GameButtons[3] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x08);
                }
                if (GameButtons[4] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x10);
                }
                if (GameButtons[5] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x20);
                }
                if (GameButtons[6] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x40);
                }
                if (GameButtons[7] == true)
                {
                    buttons1 = (byte)(buttons1 | 0x80);
                }

                if (GameButtons[8] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x01);
                }
                if (GameButtons[9] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x02);
                }
                if (GameButtons[10] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x04);
                }
                if (GameButtons[11] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x08);
                }
                if (GameButtons[12] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x10);
                }
                if (GameButtons[13] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x20);
                }
                if (GameButtons[14] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x40);
                }
                if (GameButtons[15] == true)
                {
                    buttons2 = (byte)(buttons2 | 0x80);
                }

                if (GameButtons[16] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x01);
                }
                if (GameButtons[17] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x02);
                }
                if (GameButtons[18] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x04);
                }
                if (GameButtons[19] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x08);
                }
                if (GameButtons[20] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x10);
                }
                if (GameButtons[21] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x20);
                }
                if (GameButtons[22] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x40);
                }
                if (GameButtons[23] == true)
                {
                    buttons3 = (byte)(buttons3 | 0x80);
                }

                if (GameButtons[24] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x01);
                }
                if (GameButtons[25] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x02);
                }
                if (GameButtons[26] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x04);
                }
                if (GameButtons[27] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x08);
                }
                if (GameButtons[28] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x10);
                }
                if (GameButtons[29] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x20);
                }
                if (GameButtons[30] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x40);
                }
                if (GameButtons[31] == true)
                {
                    buttons4 = (byte)(buttons4 | 0x80);
                }

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xCA;

                // Math.Abs((X ^ 0x7F) - 255) equals X ^ 0x80. X = 0 gives 0x80, 0x7F gives 0xFF,
                // and 0xFF gives 0x7F.
                writeData[2] = (byte)(Math.Abs((JoystickX ^ 0x7F) - 255));
                // The other axes are XORed with 0x7F instead: 0x00 gives 0x7F, 0x80 gives 0xFF,
                // and 0xFF gives 0x80.
                writeData[3] = (byte)(JoystickY ^ 0x7F);
                writeData[4] = (byte)(JoystickZrot ^ 0x7F);
                writeData[5] = (byte)(JoystickZ ^ 0x7F);
                writeData[6] = (byte)(Slider ^ 0x7F);

                writeData[7] = buttons1;
                writeData[8] = buttons2;
                writeData[9] = buttons3;
                writeData[10] = buttons4;

                // Byte 11 stays 0, and the hat value goes unchanged into byte 12, so WriteLength
                // must be at least 13.
                writeData[11] = 0x00;

                writeData[12] = Hat;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Reboots selected X-keys device.
        /// PLEASE NOTE: after issuing this command, the device should be closed out, and subsequently re-enumerated to re-establish communications with the device.
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        public void RebootDevice(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                // The entry stays in ConnectedDevices; nothing here closes the interface or
                // re-enumerates.
                writeData[1] = 0xEE;
                writeData[2] = 0x00;
                writeData[3] = 0x00;

                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }
        /// <summary>
        /// Changes PID of the current device to one of the device types supported in this DLL (0x0524 - 0x052A).
        /// </summary>
        /// <param name="ConnectedDeviceIndex">index of desired device in ConnectedDevices[] array.</param>
        /// <param name="desiredPID">the Product ID of the desired X-keys device type.</param>
        public void ChangePID(int ConnectedDeviceIndex, int desiredPID)
        {

            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0 || ConnectedDeviceIndex <= -1 || ConnectedDeviceIndex >= ConnectedDevices.Count())
                    return;

                if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1)
                    return;
                if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1)
                    return;
                if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1)
                    return;

                int index = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (index == -1)
                    return;

                // Only the seven supported PIDs pass this check; any other value returns without
                // writing.
                if (desiredPID != 0x524 &&
                    desiredPID != 0x525 &&
                    desiredPID != 0x526 &&
                    desiredPID != 0x527 &&
                    desiredPID != 0x528 &&
                    desiredPID != 0x529 &&
                    desiredPID != 0x52A)
                {
                    return;
                }

                byte[] writeData = new byte[devices[index].WriteLength];

                for (int i = 0; i < devices[index].WriteLength; i++)
                {
                    writeData[i] = 0x00;
                }

                writeData[0] = 0x00;
                writeData[1] = 0xCC;

                // The PID is sent as its offset from 0x524: 0x524 gives 0, 0x528 gives 4, and
                // 0x52A gives 6.
                if (desiredPID == 0x524)
                {
                    writeData[2] = 0;
                }
                else if (desiredPID == 0x525)
                {
                    writeData[2] = 1;
                }
                else if (desiredPID == 0x526)
                {
                    writeData[2] = 2;
                }
                else if (desiredPID == 0x527)
                {
                    writeData[2] = 3;
                }
                else if (desiredPID == 0x528)
                {
                    writeData[2] = 4;
                }
                else if (desiredPID == 0x529)
                {
                    writeData[2] = 5;
                }
                else if (desiredPID == 0x52A)
                {
                    writeData[2] = 6;
                }

                // The stored Pid is not changed here; the entry keeps its old PID until the next
                // enumeration reads it from devices.
                int retval = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (retval == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    retval = devices[index].WriteData(writeData);
            }
        }

        /// <summary>
        /// Delivers the CurrentState of the switches via an integer array.
        /// </summary>
        /// <param name="data">data from switch</param>
        /// <param name="k">index</param>
        /// <returns>Integer array of Current State</returns>
        private int[] GetButtonStates(byte[] data, int k)
        {
            // Returns 25 slots. Slots 0..15 hold the edge code for CIDs 1001..1016, slot 17 holds
            // bit 0 of byte 2, and all other slots stay 0. The method compares data with
            // ConnectedDevices[k].lastdata, so it must run before lastdata is overwritten; k must
            // be a valid index into ConnectedDevices.
            int[] retval = new int[25];


            int bytecount = 4; //data bytes
            int bitsperbyte = 8;
            for (int bytecnt = 0; bytecnt < bytecount; bytecnt++)
            {
                for (int bitcnt = 0; bitcnt < bitsperbyte; bitcnt++)
                {
                    int mask = (int)Math.Pow(2, bitcnt);
                    int curbutton = (bitsperbyte * bytecnt) + bitcnt;

                    byte mybyte = (byte)(data[bytecnt + 3] & mask);
                    byte lastbyte = (byte)(ConnectedDevices[k].lastdata[bytecnt + 3] & mask);
                    int buttone = 0;

                    if (mybyte != 0x00 && lastbyte == 0x00)
                    {
                        buttone = 1;
                    }
                    else if (mybyte != 0x00 && lastbyte != 0x00)
                    {
                        buttone = 2;
                    }
                    else if (mybyte == 0x00 && lastbyte != 0x00)
                    {
                        buttone = 3;
                    }


                    // Maps curbutton to slots in CID order. curbutton 17, which is byte 5 bit 1,
                    // goes to slot 9, matching CID 1010. Bits 4..7 of each byte have no slot and
                    // are left out.
                    switch (curbutton)
                    {
                        case 0:
                            if (buttone == 0)
                            {
                                retval[0] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[0] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[0] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[0] = 3;
                            }
                            break;
                        case 1:
                            if (buttone == 0)
                            {
                                retval[1] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[1] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[1] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[1] = 3;
                            }
                            break;
                        case 2:
                            if (buttone == 0)
                            {
                                retval[2] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[2] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[2] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[2] = 3;
                            }
                            break;
                        case 3:
                            if (buttone == 0)
                            {
                                retval[3] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[3] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[3] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[3] = 3;
                            }
                            break;
                        case 8:
                            if (buttone == 0)
                            {
                                retval[4] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[4] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[4] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[4] = 3;
                            }
                            break;
                        case 9:
                            if (buttone == 0)
                            {
                                retval[5] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[5] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[5] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[5] = 3;
                            }
                            break;
                        case 10:
                            if (buttone == 0)
                            {
                                retval[6] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[6] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[6] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[6] = 3;
                            }
                            break;
                        case 11:
                            if (buttone == 0)
                            {
                                retval[7] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[7] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[7] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[7] = 3;
                            }
                            break;
                        case 16:
                            if (buttone == 0)
                            {
                                retval[8] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[8] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[8] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[8] = 3;
                            }
                            break;
                        case 17:
                            if (buttone == 0)
                            {
                                retval[9] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[9] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[9] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[9] = 3;
                            }
                            break;
                        case 18:
                            if (buttone == 0)
                            {
                                retval[10] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[10] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[10] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[10] = 3;
                            }
                            break;
                        case 19:
                            if (buttone == 0)
                            {
                                retval[11] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[11] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[11] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[11] = 3;
                            }
                            break;
                        case 24:
                            if (buttone == 0)
                            {
                                retval[12] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[12] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[12] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[12] = 3;
                            }
                            break;
                        case 25:
                            if (buttone == 0)
                            {
                                retval[13] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[13] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[13] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[13] = 3;
                            }
                            break;
                        case 26:
                            if (buttone == 0)
                            {
                                retval[14] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[14] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[14] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[14] = 3;
                            }
                            break;
                        case 27:
                            if (buttone == 0)
                            {
                                retval[15] = 0;
                            }
                            if (buttone == 1)
                            {
                                retval[15] = 1;
                            }
                            if (buttone == 2)
                            {
                                retval[15] = 2;
                            }
                            if (buttone == 3)
                            {
                                retval[15] = 3;
                            }
                            break;
                    }
                }
            }

            byte val;
            // Slot 17 is 1 when bit 0 of byte 2 is set, the same bit that gives the press state of
            // the CID 1017 event.
            val = (byte)(data[2] & 0x01);
            if (val == 0x00)
            {
                retval[17] = 0;
            }
            else
                retval[17] = 1;

            return retval;
        }

        #endregion


		#region Constructor

		/// <summary>
		/// Overload used by designer-generated form code. Adding the component to the container
		/// lets the container dispose it with the form.
		/// </summary>
		public Xk16LCD_(System.ComponentModel.IContainer container) : this()
        {
            container.Add(this);
        }

        /// <summary>
        /// Setting ContainerControl hooks HandleCreated, which is where notification registration
        /// happens. Without a parent control, no arrival messages are seen and plug-ins go
        /// unnoticed.
        /// </summary>
        public Xk16LCD_(ContainerControl parentControl) : this()
        {
            ContainerControl = parentControl;
        }
        /// <summary>
        /// Each assignment adds another HandleCreated handler to the new control, and a control
        /// assigned earlier keeps its handler.
        /// </summary>
        public ContainerControl ContainerControl
        {
            get
            {
                return parentControl;
            }

            set
            {
                parentControl = value;
                // If the control's handle already exists, HandleCreated does not fire until the
                // handle is created again, so registration waits until then.
                parentControl.HandleCreated += new EventHandler(parentControl_HandleCreated);
            }
        }

        /// <summary>
        /// Runs when the parent's window handle is created. It attaches MessageSnooper to that
        /// handle so it sees WM_DEVICECHANGE, then registers the same window for device-interface
        /// notifications.
        /// </summary>
        private void parentControl_HandleCreated(object sender, EventArgs e)
        {
            snooper = new MessageSnooper(this, parentControl.Handle);

            // dbi is static, so every instance writes the same Size and DeviceType before
            // registering.
            dbi.Size = Marshal.SizeOf(dbi);
            dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;

            // An earlier registration of this instance is released first.
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = RegisterDeviceNotification(parentControl.Handle, dbi, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
        }
		#endregion

        #region Event Wrappers
        /// <summary>
        /// Subclasses the parent window through NativeWindow.AssignHandle. Every message still goes
        /// to base.WndProc at the end, so the parent's own handling is unchanged.
        /// </summary>
        private class MessageSnooper : NativeWindow
        {
            Xk16LCD_ owner;

            public MessageSnooper(Xk16LCD_ owner, IntPtr handle)
            {
                this.owner = owner;
                this.AssignHandle(handle);
            }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_DESTROY:
                        // Drops the subclass when the window is destroyed, so the snooper no
                        // longer holds the handle.
                        ReleaseHandle();
                        break;

                    case WM_DEVICECHANGE:
                        int DeviceEvent = (int)m.WParam;

                        switch (DeviceEvent)
                        {
                            case DBT_DEVICEARRIVAL:
                                // Offset 4 is dbcc_devicetype, the second 32-bit field of the
                                // broadcast header. Only device-interface arrivals are read as the
                                // structure below.
                                int typeID = Marshal.ReadInt32(m.LParam, 4);
                                switch (typeID)
                                {
                                    case DBT_DEVTYP_DEVICEINTERFACE:
                                        DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

                                        string DevicePath = devBroadcastDeviceInterface.dbcc_name1;

                                        // Case-insensitive match on the vendor part of the device
                                        // path. The four characters after "PID_" are then taken as
                                        // the product ID; "PID_052A", for example, gives "052A",
                                        // which is 0x52A.
                                        if (DevicePath.ToUpper().IndexOf("USB#VID_05F3") != -1)
                                        {
                                            int pidindex = DevicePath.ToUpper().IndexOf("PID_");
                                            string deviceid = DevicePath.Substring(pidindex + 4, 4).ToUpper();

                                            if (deviceid == "0524" || deviceid == "0525" || deviceid == "0526" || deviceid == "0527" || deviceid == "0528" || deviceid == "0529" || deviceid == "052A")
                                            {
                                                Int32 devicenum = Convert.ToInt32(deviceid, 16);
                                                // Arrivals of other supported PIDs are ignored when
                                                // this instance has a target PID. The break leaves
                                                // the switch, and the message still reaches
                                                // base.WndProc.
                                                if (owner._TargetProductID != -1 && devicenum != owner._TargetProductID)
                                                    break;

                                                int cnt = 0;

                                                EnumerationSuccess = false;
                                                expectedPID = devicenum;

                                                // Calls Enumerate and sleeps 200 ms after each call
                                                // until a device with the expected PID is seen, at
                                                // most 11 times, or about 2.2 s. This blocks the
                                                // parent window's message loop meanwhile.
                                                // IsPluginEnum is set before each call so that the
                                                // call raises DevicePlug for new units even when no
                                                // list existed before.
                                                while (EnumerationSuccess == false)
                                                {
                                                    IsPluginEnum = true;
                                                    owner.Enumerate();
                                                    Thread.Sleep(200);
                                                    cnt++;
                                                    if (cnt > 10)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }

                                        }

                                        break;
                                    default:
                                        break;
                                }
                                break;
                        }
                        break;
                }

                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// The handler is copied to a local first, so a handler removed between the null check and
        /// the call cannot lead to a null invocation.
        /// </summary>
        protected void OnDevicePlug(XKeyPlugEventArgs e)
        {
            OnDeviceChangeHandler handler = DevicePlug;
            if (handler != null)
                handler(e);
        }

        /// <summary>
        /// Raised only from timer1_Tick, with the removeddevice record saved by HandlePIEHidError.
        /// </summary>
        protected void OnDeviceUnPlug(XKeyPlugEventArgs e)
        {
            OnDeviceChangeHandler handler = DeviceUnplug;
            if (handler != null)
                handler(e);
        }
        #endregion
        #region Design-time support

        /// <summary>
        /// Sets the site and attaches the component to the designer's root container.
        /// </summary>
        public override ISite Site
        {
            // At design time, the designer host's root component, when it is a ContainerControl,
            // becomes ContainerControl, so device notifications are hooked without code.
            set
            {
                // The base setter runs first, so the component is sited even when no designer host
                // is found.
                base.Site = value;

                if (value == null)
                    return;

                IDesignerHost designer = value.GetService(typeof(IDesignerHost)) as IDesignerHost;
                if (designer == null)
                    return;

                IComponent component = designer.RootComponent;
                if (component is ContainerControl)
                    this.ContainerControl = component as ContainerControl;
            }
        }

        #endregion

        #region Properties
        private object _Tag;
        #endregion

        #region Disposal and designer code

        /// <summary>
        /// Releases the unmanaged resources used by the component and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns timer1, so disposing it stops the polling timer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Unregistration runs on both the disposing and the finalizing path. The handle is
            // then zeroed, so a second Dispose passes IntPtr.Zero.
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = IntPtr.Zero;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates timer1 inside components with a 50 ms interval and attaches timer1_Tick. It does
        /// not start the timer; the constructor does that.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer1.Interval = 50;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
		}


        /// <summary>
        /// Window whose messages MessageSnooper watches and whose handle receives the device
        /// notifications.
        /// </summary>
        private ContainerControl parentControl;
        /// <summary>
        /// Kept in a field so the subclass object stays referenced for as long as this component
        /// lives.
        /// </summary>
        private MessageSnooper snooper;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;

        #endregion
    }
}
