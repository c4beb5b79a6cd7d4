/*
 * Wraps a USB HID jog-and-shuttle keypad, reached through PIEHid32Net, as a Windows Forms
 * component. Enumerate opens the matching devices into ConnectedDevices, the public Set and Send
 * methods write command reports to one of them, and a 50 ms timer reads input reports and turns
 * them into button, jog, shuttle, generated-report and plug events. Arrivals come as
 * WM_DEVICECHANGE messages that MessageSnooper catches on the parent control's window, and it then
 * re-runs Enumerate. Removals come through the library's error callback, HandlePIEHidError, which
 * shrinks ConnectedDevices and leaves the unplug event to the next timer tick. The devices array
 * and the plug-in flags are static, so every instance shares them. ConnectedDevices, the targets
 * and the handlers belong to one instance.
 */
using System;
using System.Collections.Generic;
using PIEHid32Net;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;

namespace Xk12Jog
{
    /// <summary>
    /// The designer opens ButtonChange when the component is double-clicked, and it loads the
    /// toolbox bitmap as an embedded resource next to this type. The class implements
    /// PIEErrorHandler so that Enumerate can pass it to SetErrorCallback on each opened device.
    /// That callback is the only route by which removals reach HandlePIEHidError.
    /// </summary>
    [DefaultEvent("ButtonChange")]
    [ToolboxBitmap(typeof(Xk12Jog_), "Resources.XK24_.bmp")]
    [ToolboxItem(true)]
    public class Xk12Jog_ : Component, PIEErrorHandler
    {
        #region Private Data Fields

        //Used by RegisterDeviceNotification
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// Used twice: as the DeviceType of the registration filter in parentControl_HandleCreated,
        /// and as the only device type MessageSnooper accepts from an arrival broadcast before
        /// marshalling it.
        /// </summary>
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        //Used for Window Messages
        private const int WM_DESTROY = 0x0002;
        /// <summary>
        /// MessageSnooper acts only on WM_DESTROY and WM_DEVICECHANGE. Every message, including
        /// these two, is still passed to the base window procedure afterwards.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Only arrivals lead to re-enumeration. A unit that goes away is noticed through the
        /// library error callback in HandlePIEHidError.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        //User interface event delegates
        private OnButtonHandler _OnButtonChange;
        /// <summary>
        /// Backing fields for the events declared near the end of the class. Each one is null until
        /// something subscribes, and it is checked for null before it is invoked from timer1_Tick
        /// or from the OnDevicePlug and OnDeviceUnPlug helpers.
        /// </summary>
        private OnDeviceChangeHandler _OnDevicePlug;
        private OnDeviceChangeHandler _OnDeviceUnplug;
        private OnGenerateReportData _OnGenerateReportData;
        private OnJogHandler _OnJogChange;
        private OnShuttleHandler _OnShuttleChange;

        //Used for Device Notifications
        protected IntPtr deviceNotificationHandle;
        /// <summary>
        /// Shared by every instance: the full result of the last PIEDevice.EnumeratePIE call,
        /// opened or not. PieHandle in ConnectedDevices, and PIEHandle in plug and unplug events,
        /// are indexes into this array. An Enumerate from any instance therefore replaces the array
        /// those indexes point into.
        /// </summary>
        protected static PIEDevice[] devices;
        /// <summary>
        /// The units this instance has opened and accepted, in devices order. It is null until
        /// Enumerate finds at least one unit, and it is set back to null at the start of every
        /// Enumerate. Entries are structs, so code must write through ConnectedDevices[i].Field,
        /// because changing a copied local leaves the array unchanged.
        /// </summary>
        public VALID_DEVICES[] ConnectedDevices;
        /// <summary>
        /// Static record of the last removed unit. HandlePIEHidError fills it and timer1_Tick reads
        /// it for the unplug event. Each id field holds -1 until the first removal.
        /// </summary>
        protected static VALID_DEVICES removeddevice;
        /// <summary>
        /// One registration filter reused by every instance. Its Size and DeviceType are filled
        /// just before each RegisterDeviceNotification call.
        /// </summary>
        protected static DeviceBroadcastInterface dbi = new DeviceBroadcastInterface();
        /// <summary>
        /// Set by HandlePIEHidError and cleared by timer1_Tick after it raises DeviceUnplug, so
        /// each recorded removal is reported once, on the next tick.
        /// </summary>
        private bool disconnecteddevice = false;
        /// <summary>
        /// PID taken from the latest arrival message. Enumerate sets EnumerationSuccess when its
        /// scan meets a device with this PID, which ends the retry loop in MessageSnooper.
        /// </summary>
        protected static int expectedPID = -1;
        /// <summary>
        /// Cleared by MessageSnooper before its retry loop, set by Enumerate, and read as that
        /// loop's exit condition.
        /// </summary>
        protected static bool EnumerationSuccess;
        /// <summary>
        /// True while an arrival message drives the enumeration. It lets Enumerate raise DevicePlug
        /// even when ConnectedDevices was empty before. Enumerate clears it only when it ends up
        /// with units to report.
        /// </summary>
        protected static bool IsPluginEnum = false;

        /// <summary>
        /// Control whose window receives the device notifications. It is set through the
        /// ContainerControl property, either by the constructor overload or at design time by the
        /// Site setter.
        /// </summary>
        private ContainerControl parentControl;
        /// <summary>
        /// Keeps the NativeWindow subclass referenced while it filters the parent window's
        /// messages.
        /// </summary>
        private MessageSnooper snooper;
        
        #endregion

        #region Structures

        /// <summary>
        /// Managed form of the filter passed to RegisterDeviceNotification. With Pack = 1 and
        /// Unicode, its marshalled size is 4 + 4 + 4 + 16 bytes of header plus 256 × 2 bytes of
        /// Name, 540 bytes in all. That is the value written into Size before registering.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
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
        /// Per-unit record held in ConnectedDevices. It is a value type, so Array.Resize, list
        /// copies and locals all take copies, but lastdata is an array reference that every copy
        /// shares.
        /// </summary>
        public struct VALID_DEVICES
        {
            /// <summary>
            /// Only the Pid setter assigns these three flags, so they always follow the current
            /// Pid. A default entry, with Pid 0, has all three false.
            /// </summary>
            public bool KeyboardInterface { get; private set; }
            public bool MouseInterface { get; private set; }
            public bool JoystickInterface { get; private set; }

            private int _Pid;

            /// <summary>
            /// Index of this unit in the static devices array, or -1 for an entry that no longer
            /// refers to a device.
            /// </summary>
            public int PieHandle;
            public int UnitID;
            /// <summary>
            /// Previous input report, ReadLength bytes long and zeroed by Enumerate. timer1_Tick
            /// and GetButtonStates compare each new report with it to find presses, holds, releases
            /// and jog or shuttle changes. timer1_Tick then overwrites it with the new report.
            /// </summary>
            public byte[] lastdata;
            public int ReadLength;
            public int WriteLength;
            public string ProductString;
            public int FirmwareVersion;
            /// <summary>
            /// Setting Pid recomputes the interface flags. 0x426 gives keyboard and mouse, and
            /// 0x428 gives keyboard and joystick. Any other value, such as the -1 used for blanked
            /// entries, clears all three flags.
            /// </summary>
            public int Pid
            {
                get { return _Pid; }
                set 
                {
                    _Pid = value;
                    if (value == 0x426 || value == 0x428)
                    {
                        KeyboardInterface = true;
                    }
                    else
                    {
                        KeyboardInterface = false;
                    }

                    if (value == 0x426)
                    {
                        MouseInterface = true;
                    }
                    else
                    {
                        MouseInterface = false;
                    }

                    if (value == 0x428)
                    {
                        JoystickInterface = true;
                    }
                    else
                    {
                        JoystickInterface = false;
                    }
                }
            }
        }

        //Creates a class that obtains handle to forms Window Procedure to filter window messages - Windows Forms Only
        class MessageSnooper : NativeWindow
        {
            //This is needed to access the owning component's settings and enumeration
            private Xk12Jog_ owner;

            /// <summary>
            /// Attaches to an existing window handle, so this object sees that window's messages
            /// before the window's own procedure does, until ReleaseHandle is called.
            /// </summary>
            public MessageSnooper(Xk12Jog_ owner, IntPtr handle)
            {
                this.owner = owner;
                this.AssignHandle(handle);
            }

            /// <summary>
            /// On a device-interface arrival whose name holds the USB#VID_05F3 marker and one of
            /// the two accepted PIDs, this repeats owner.Enumerate until a device with that PID is
            /// seen or 11 attempts have run.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                //Intercept the WM_DESTROY message from the forms window procedure
                switch (m.Msg)
                {
                    // The window is being destroyed, so the subclass detaches from the handle
                    // before the message goes on to the base procedure.
                    case Xk12Jog_.WM_DESTROY:
                        this.ReleaseHandle();
                        break;

                    case Xk12Jog_.WM_DEVICECHANGE:

                        //wParam = Event Type e.g. DBT_DEVICEARRIVAL
                        int WParam = (int)m.WParam;

                        //DBT_DEVICEARRIVAL = 0x8000
                        if (WParam == Xk12Jog_.DBT_DEVICEARRIVAL)
                        {
                            // Offset 4 is the second 32-bit field of the broadcast header, the
                            // device type. It is read first so that only interface broadcasts are
                            // marshalled as DEV_BROADCAST_DEVICEINTERFACE.
                            int devType = Marshal.ReadInt32(m.LParam, 4);

                            switch (devType)
                            {
                                case DBT_DEVTYP_DEVICEINTERFACE:
                                    //Marshal data from the callback into the DEV_BROADCAST_DEVICEINTERFACE structure
                                    DEV_BROADCAST_DEVICEINTERFACE devInterface;
                                    devInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

                                    // The interface path name. The checks below upper-case it
                                    // first, so they match regardless of case.
                                    string ds = devInterface.dbcc_name1;
                                    
                                    // Only names that contain this vendor marker go further.
                                    // Arrivals of all other devices fall through to the base
                                    // procedure.
                                    if (ds.ToUpper().IndexOf("USB#VID_05F3") != -1)
                                    {
                                        int PIDIndex = ds.ToUpper().IndexOf("PID_");
                                        // Takes the four characters after PID_. For example, a
                                        // name containing PID_0426& yields 0426. The first PID_ in
                                        // the name is the one used. If PID_ is absent, IndexOf
                                        // returns -1 and the substring starts at character 3.
                                        string PID = ds.Substring(PIDIndex + 4, 4).ToUpper();

                                        if ((PID == "0426") || (PID == "0428"))
                                        {
                                            // Hex parse of the four characters: 0426 becomes
                                            // 0x426, which is 1062 in decimal.
                                            int convertedPID = Convert.ToInt32(PID, 16);
                                            //PID selection testing
                                            if ((owner._TargetProductID != -1) && (convertedPID != owner._TargetProductID))
                                            {
                                                // An arrival for a PID other than the one this
                                                // instance targets is ignored. This break leaves the
                                                // device-type switch, and the message is still
                                                // forwarded below.
                                                break;
                                            }

                                            int enumerationTries = 0;
                                            // Cleared before the loop so that only an Enumerate
                                            // call made from here can end it. Enumerate sets it as
                                            // soon as its scan sees a device with expectedPID on
                                            // the right usage page, whether or not that unit later
                                            // passes the unit-id filter.
                                            EnumerationSuccess = false;

                                            Xk12Jog_.expectedPID = convertedPID;

                                            while (!EnumerationSuccess)
                                            {
                                                // Marks the call as a plug-in enumeration, so
                                                // Enumerate raises DevicePlug for the new unit even
                                                // if nothing was connected before.
                                                Xk12Jog_.IsPluginEnum = true;
                                                owner.Enumerate();
                                                // Waits 200 ms after every attempt, including a
                                                // successful one, on the window's own thread, so the
                                                // form's other messages wait as well. Eleven
                                                // unsuccessful attempts hold that thread for at
                                                // least 2.2 seconds.
                                                System.Threading.Thread.Sleep(200);
                                                enumerationTries++;
                                                // enumerationTries reaches 11 after the eleventh
                                                // call, so at most 11 Enumerate calls run per
                                                // arrival message.
                                                if (enumerationTries > 10)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        break;
                }
                // Always forwarded, so the form still receives WM_DEVICECHANGE and WM_DESTROY
                // after this filter has acted on them.
                base.WndProc(ref m);
            }
        }

        //The DEV_BROADCAST_DEVICEINTERFACE structure contains information about a class of devices
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Fixed buffer of 260 characters for the interface path. With CharSet.Auto it is
            /// marshalled as UTF-16 on current Windows, which matches how the arrival name is read.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string dbcc_name1;
        }
        #endregion
        #region p/invoke

        /// <summary>
        /// Registers the window for device-interface broadcasts described by the filter. The
        /// returned handle is kept in deviceNotificationHandle for the next
        /// UnregisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, uint nFlags);

        /// <summary>
        /// Called before each new registration and in Dispose. Before the first registration the
        /// handle is still IntPtr.Zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        #endregion

        /// <summary>
        /// Order matters here: the timer is built and started, the devices are enumerated, and then
        /// removeddevice is reset. Enumerate runs before any initializer or designer code can set
        /// properties, so it uses TargetProductID and TargetUnitID of -1 and accepts every matching
        /// unit. Because removeddevice is static, every new instance resets it.
        /// </summary>
        public Xk12Jog_()
        {
            InitializeComponent();
            // Polling starts at once, so timer1_Tick can run as soon as the thread processes
            // messages, even before a parent control has been set.
            timer1.Enabled = true; //enable the timer to run

            //Enumerate device on startup if AutoEnumeraate = True
            if (AutoEnumerate)
            {
                // AutoEnumerate is read while it still holds its initial true value, because
                // property assignments from initializers or the designer happen only after the
                // constructor returns.
                Enumerate();
            }

            // A -1 in each field marks that no removal has been recorded. timer1_Tick reads these
            // fields only after disconnecteddevice has been set.
            removeddevice.PieHandle = -1;
            removeddevice.Pid = -1;
            removeddevice.UnitID = -1;
        }
        #region PIE Error processing
        //process device errors filter only for device removal
        public void HandlePIEHidError(PIEDevice sourceDevice, int error)
        {
            // Called by the library for errors on a device registered through SetErrorCallback.
            // Only code 307 is handled. For that code, the unit is looked up, its entry is removed
            // from ConnectedDevices, and its details are stored for the unplug event. Every other
            // code is ignored.
            if (error == 307)
            {
                // Stored before the lookups, so the PID stays recorded even when a later step
                // returns early without flagging the removal.
                removeddevice.Pid = sourceDevice.Pid;

                // With no list there is nothing to remove: the method ends here and
                // disconnecteddevice stays false.
                if ((ConnectedDevices != null) && (ConnectedDevices.Count() > 0))
                {
                    int sourceindex = -1;

                    // Finds the failing device by reference in the shared devices array. Its
                    // position is the handle that ConnectedDevices stores.
                    for (int i = 0; i < devices.Count(); i++)
                    {
                        if (devices[i] == sourceDevice)
                        {
                            sourceindex = i;
                            break;
                        }
                    }

                    // A miss in either lookup returns without setting disconnecteddevice, so no
                    // unplug event follows. This happens, for example, when devices has since been
                    // replaced by another enumeration.
                    int connecteddeviceindex = -1;
                    if (sourceindex != -1)
                    {
                        for (int j = 0; j < ConnectedDevices.Count(); j++)
                        {
                            if (sourceindex == ConnectedDevices[j].PieHandle)
                            {
                                connecteddeviceindex = j;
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
                        // UnitID and the handle are copied into removeddevice before the entry is
                        // blanked, because the blanking below overwrites them.
                        removeddevice.UnitID = ConnectedDevices[connecteddeviceindex].UnitID;
                        removeddevice.PieHandle = sourceindex;
                        // The entry is marked with -1 in place, and the compaction below then
                        // drops it.
                        ConnectedDevices[connecteddeviceindex].PieHandle = -1;
                        ConnectedDevices[connecteddeviceindex].Pid = -1;
                        ConnectedDevices[connecteddeviceindex].UnitID = -1;
                    }
                    else
                    {
                        return;
                    }

                    // Rebuilds ConnectedDevices from the entries that still hold a handle.
                    // Example: handles [0, 2, 3] with the unit at devices[2] removed become [0,
                    // 3]. An index a caller held as 2 for the unit at handle 3 must now be 1,
                    // because later entries shift down.
                    List<VALID_DEVICES> tempvaliddevices = new List<VALID_DEVICES>();

                    for (int k = 0; k < ConnectedDevices.Count(); k++)
                    {
                        if (ConnectedDevices[k].PieHandle != -1)
                        {
                            tempvaliddevices.Add(ConnectedDevices[k]);
                        }
                    }

                    // Resize keeps the first elements, and the loop then writes the survivors over
                    // them in order. When the last unit goes, the array becomes empty rather than
                    // null, and the other methods treat that case the same way.
                    Array.Resize<VALID_DEVICES>(ref ConnectedDevices, tempvaliddevices.Count());

                    for (int d = 0; d < tempvaliddevices.Count(); d++)
                    {
                        ConnectedDevices[d] = tempvaliddevices[d];
                    }

                    // The unplug event is not raised here. timer1_Tick raises it on its next tick,
                    // on the UI thread. Its PIEHandle is the unit's position in devices, as in its
                    // plug event.
                    disconnecteddevice = true;
                }
            }
        }
        #endregion

        #region Parameter Properties

        private int _TargetProductID = -1;
        [DisplayName("TargetProductID")]
        [Description("PID that this instance of the component will work with. -1 supports all valid PIDs. Change setting to limit this instance of the component to a specific valid PID.")]
        [DefaultValue(-1)]
        public int TargetProductID
        {
            get { return _TargetProductID; }
            // Any value other than -1, 0x426 or 0x428 is stored as -1. So 0x427 or -5 both mean
            // every supported PID. Each assignment, even of the current value, reruns Enumerate,
            // which closes and reopens this instance's units.
            set
            {
                if (value < -1)
                {
                    _TargetProductID = -1;
                }
                if (value == -1 || value == 0x426 || value == 0x428)
                {
                    _TargetProductID = value;
                }
                else
                {
                    _TargetProductID = -1;
                }

                Enumerate();
            }
        }

        private int _TargetUnitID = -1;
        [DisplayName("TargetUnitID")]
        [Description("UID that this instance of the component will work with. -1 supports all UIDs. Change setting (0-255) to limit this instance of the component to a specific valid PID.")]
        [DefaultValue(-1)]
        public int TargetUnitID
        {
            get { return _TargetUnitID; }
            set
            {
                // Clamped to the range -1 through 255: 300 is stored as 255 and -7 as -1. As with
                // TargetProductID, each assignment reruns Enumerate, which closes units whose
                // reported unit id differs from the new target.
                _TargetUnitID = value;
                if (value < -1)
                {
                    _TargetUnitID = -1;
                }
                if (value > 255)
                {
                    _TargetUnitID = 255;
                }

                Enumerate();
            }
        }

        private bool _AutoEnumerate =  true;
        [DisplayName("AutoEnumerate")]
        [Description("When set to True, the component will attempt to enumerate devices automatically. When set to False, the Enumerate() method will need to be called explicitly.")]
        [DefaultValue(true)]
        public bool AutoEnumerate
        {
            get { return _AutoEnumerate; }
            // Read only by the parameterless constructor, before it calls Enumerate.
            set { _AutoEnumerate = value; }
        }

        [DisplayName("Tag")]
        [Description("User-defined data as specified with the object.")]
        [Category("Data")]
        [DefaultValue("")]
        [Bindable(true)]
        [TypeConverter(typeof(StringConverter))]
        public object Tag { get; set; }

        private bool _Enabled = true;
        [Description("Set to False to temporarily disable the component.")]
        [Category("Behavior")]
        [DefaultValue(true)]
        public bool Enabled
        {
            get { return _Enabled; }
            // Stopping the timer halts input polling and holds back any pending unplug event until
            // polling resumes. The output methods do not check Enabled and keep writing.
            set { _Enabled = value; timer1.Enabled = value; }
        }

        #endregion

        #region External JogController Methods

        /// <summary>
        /// Closes this instance's open units and rescans all devices. It opens those on usage page
        /// 0xC that have an output report and an accepted PID, then asks each for its unit id and
        /// firmware byte. It keeps the units that pass TargetUnitID and rebuilds ConnectedDevices
        /// from them. Units missing from the previous list raise DevicePlug, but only when there
        /// was a previous list or an arrival message started the call.
        /// </summary>
        public void Enumerate()
        {
            List<int> indexOfConnectedDevices = new List<int>();
            // Snapshot of the previous handles, PIDs and unit ids. The end of the method uses it
            // to tell new units from ones that were already connected.
            VALID_DEVICES[] TempValid = null;
            bool nodevicesconnected = false;

            //Change here for component to create collection of devices that can be enumerated here
            if (ConnectedDevices != null && (ConnectedDevices.Count() > 0))
            {
                TempValid = new VALID_DEVICES[ConnectedDevices.Count()];
                Array.Resize<VALID_DEVICES>(ref TempValid, ConnectedDevices.Count());

                for (int j = 0; j < ConnectedDevices.Count(); j++)
                {
                    // Each open unit is closed before the rescan. Blanked entries are copied as
                    // -1, so they cannot match any new unit below.
                    if (ConnectedDevices[j].PieHandle != -1)
                    {
                        TempValid[j].PieHandle = ConnectedDevices[j].PieHandle;
                        TempValid[j].Pid = ConnectedDevices[j].Pid;
                        TempValid[j].UnitID = ConnectedDevices[j].UnitID;
                        // Closing goes through the old devices array, which stays in place until
                        // EnumeratePIE replaces it a few lines below.
                        devices[TempValid[j].PieHandle].CloseInterface();
                    }
                    else
                    {
                        TempValid[j].PieHandle = -1;
                        TempValid[j].Pid = -1;
                        TempValid[j].UnitID = -1;
                    }
                }
            }
            else
            {
                nodevicesconnected = true;
            }

            // From here until the end of the method ConnectedDevices is null, so the timer and
            // every output method see no units. It stays null if nothing is accepted.
            ConnectedDevices = null;

            devices = PIEDevice.EnumeratePIE();

            // With no devices at all the method returns here. IsPluginEnum and EnumerationSuccess
            // keep their values, and no event is raised.
            if (devices.Length == 0)
            {
                return;
            }

            for (int i = 0; i < devices.Length; i++)
            {
                // Filters on HID usage page 0xC and a nonzero output report length before any PID
                // check, so the query below always has an output report to write.
                if (devices[i].HidUsagePage == 0xC && devices[i].WriteLength > 0)
                {
                    if (_TargetProductID == -1 || _TargetProductID == devices[i].Pid)     //If multiple devices attached, specify PID here
                    {
                        #region HID device PID selection

                        // Signals the retry loop in MessageSnooper. The check runs before the
                        // unit-id query, so a PID match on this usage page is enough to count as
                        // success.
                        if (Xk12Jog_.expectedPID == devices[i].Pid)
                        {
                            EnumerationSuccess = true;
                        }
                        // Only the two accepted PIDs are opened and queued for the unit-id query.
                        // Other devices on the same usage page stay closed.
                        switch (devices[i].Pid)
                        {
                            case 0x426:
                                indexOfConnectedDevices.Add(i);
                                devices[i].SetupInterface();
                                devices[i].suppressDuplicateReports = false;
                                break;
                            case 0x428:
                                indexOfConnectedDevices.Add(i);
                                devices[i].SetupInterface();
                                devices[i].suppressDuplicateReports = false;
                                break;
                        }
                        #endregion
                    }
                }
            }

            List<int> tempDevices = new List<int>();
            List<int> tempUnit = new List<int>();
            List<int> tempVersion = new List<int>();

            if (indexOfConnectedDevices.Count > 0)
            {
                for (int i = 0; i < indexOfConnectedDevices.Count(); i++)
                {
                    int validUnitID = -1;
                    int validversion = -1;
                    
                    int dev = indexOfConnectedDevices[i];
                    // A zeroed output report sized for this device. Byte 0 is the report id and
                    // byte 1 the command 0xD6, whose reply is recognised below by 0xD6 in byte 2.
                    byte[] outputreport = new byte[devices[dev].WriteLength];

                    for (int k = 0; k < devices[dev].WriteLength; k++)
                    {
                        outputreport[k] = 0;
                    }

                    outputreport[0] = 0;
                    outputreport[1] = 0xD6; 

                    int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    // WriteData is retried for as long as it returns PIEDEVICE_NOT_CONNECTED, with
                    // no limit. Any other result, success or error, ends the loop. Every write in
                    // this class uses the same loop.
                    while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    {
                        res = devices[dev].WriteData(outputreport);
                    }

                    byte[] inputreport = null;
                    int retries = 0;                                        

                    inputreport = new byte[80];
                    inputreport[1] = 0x00;

                    int redres = devices[dev].BlockingReadData(ref inputreport, 100);
                    // Keeps reading while reads succeed but byte 2 is not 0xD6, or while the
                    // interface is claimed. A claimed result adds 100 to retries and any other
                    // pass adds 1, so the loop stops after about 1001 ordinary reads or 11 claimed
                    // ones. Any other read error ends it at once.
                    while (((redres == 0) && (inputreport[2] != 0xD6)) || (redres == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED))
                    {
                        if (redres == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
                        {
                            retries = retries + 99;
                        }
                        retries++;
                        if (retries > 1000)
                        {
                            break;
                        }

                        redres = devices[dev].BlockingReadData(ref inputreport, 100);
                    }
                    
                    // The unit id is byte 1 and the firmware byte is byte 11 of the last buffer
                    // read. If the loop ended without a 0xD6 reply, both come from whatever that
                    // buffer holds, which starts as zeros.
                    validUnitID = inputreport[1];
                    validversion = inputreport[11];

                    // With TargetUnitID at -1 every unit is kept. Otherwise a unit reporting a
                    // different id is closed again and left out of ConnectedDevices.
                    if ((_TargetUnitID == -1) || (_TargetUnitID == validUnitID))
                    {
                        tempDevices.Add(indexOfConnectedDevices[i]);
                        tempUnit.Add(validUnitID);
                        tempVersion.Add(validversion);
                    }
                    else
                    {
                        devices[dev].CloseInterface();
                    }
                }
            }

            if (tempDevices.Count() > 0)
            {
                // Each accepted unit gets an entry in scan order, and PieHandle stays its index in
                // devices.
                ConnectedDevices = new VALID_DEVICES[tempDevices.Count()];

                for (int j = 0; j < tempDevices.Count(); j++)
                {
                    ConnectedDevices[j].PieHandle = tempDevices[j];
                    ConnectedDevices[j].Pid = devices[tempDevices[j]].Pid;
                    ConnectedDevices[j].ReadLength = devices[tempDevices[j]].ReadLength;
                    ConnectedDevices[j].WriteLength = devices[tempDevices[j]].WriteLength;
                    ConnectedDevices[j].ProductString = devices[tempDevices[j]].ProductString;
                    // The history starts zeroed, so the first report read for this unit counts any
                    // button already held as a new press, and any nonzero jog or shuttle byte as a
                    // change.
                    ConnectedDevices[j].lastdata = new byte[ConnectedDevices[j].ReadLength];

                    for (int l = 0; l < ConnectedDevices[j].ReadLength; l++)
                    {
                        ConnectedDevices[j].lastdata[l] = 0x00;
                    }

                    ConnectedDevices[j].UnitID = tempUnit[j];
                    ConnectedDevices[j].FirmwareVersion = tempVersion[j];

                    // Registers this instance for the device's error callbacks, which is how
                    // HandlePIEHidError learns that the unit was removed.
                    devices[ConnectedDevices[j].PieHandle].SetErrorCallback(this);
                }

                // On a first enumeration with no earlier list, such as the one in the constructor,
                // plug events are skipped unless an arrival message started the call.
                if ((nodevicesconnected == false)||(Xk12Jog_.IsPluginEnum == true))
                {
                    // Cleared only here, when units were found. If no unit passes the filters, the
                    // flag stays set for the next call.
                    Xk12Jog_.IsPluginEnum = false;
                    for (int j = 0; j < tempDevices.Count(); j++)
                    {
                        int jpid = ConnectedDevices[j].Pid;
                        int juid = ConnectedDevices[j].UnitID;
                        int jhandle = ConnectedDevices[j].PieHandle;
                        bool devicealreadyconnected = false;

                        if (TempValid != null)
                        {
                            for (int k = 0; k < TempValid.Count(); k++)
                            {
                                // A unit counts as already connected only when its PID, unit id
                                // and handle all match one old entry. So a unit that kept its PID
                                // and id but moved to another position in devices raises
                                // DevicePlug again.
                                if ((jpid == TempValid[k].Pid) && (juid == TempValid[k].UnitID) && (jhandle == TempValid[k].PieHandle))
                                {
                                    devicealreadyconnected = true;
                                    break;
                                }
                            }
                        }

                        if (devicealreadyconnected == false)
                        {
                            XKeyPlugEventArgs plugeventargs = new XKeyPlugEventArgs();
                            plugeventargs.PID = jpid;
                            plugeventargs.UID = juid;
                            plugeventargs.PIEHandle = jhandle;
                            // Raised synchronously on the thread that called Enumerate, which is
                            // the window's thread when an arrival message started the call.
                            OnDevicePlug(plugeventargs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clamps UID to the range 0 through 255 and sends it with command byte 189 to one
        /// connected unit. The cached UnitID changes only when the write returns 0. After that,
        /// timer1_Tick keeps it current by copying byte 1 of every report the unit sends.
        /// </summary>
        public void SetDeviceUID(int ConnectedDeviceIndex, int UID)
        {
            if (UID > 255)
            {
                UID = 255;
            }
            if (UID < 0)
            {
                UID = 0;
            }

            // This guard is shared by every per-device method below. Nothing happens when
            // ConnectedDevices is null or empty, or when the index falls outside it. Nothing
            // happens either when the entry's PID or unit id differs from a target that is not -1,
            // or when the entry has been blanked to handle -1. All these exits are silent.
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int setdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (setdevselect == -1)
                {
                    return;
                }

                byte[] preport = new byte[devices[setdevselect].WriteLength];

                for (int i = 0; i < devices[setdevselect].WriteLength; i++)
                {
                    preport[i] = 0x00; //clear out the array.
                }

                preport[0] = 0; //report ID
                preport[1] = 189;
                // Example: a UID of 300 was clamped to 255 above and goes out as 0xFF.
                preport[2] = (byte)UID;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[setdevselect].WriteData(preport);
                }

                // Only a successful write updates the cached id. A failed write leaves UnitID, and
                // so the TargetUnitID matching, as it was.
                if (res == 0)
                {
                    ConnectedDevices[ConnectedDeviceIndex].UnitID = UID;
                }
            }
        }

        /// <summary>
        /// Sends command byte 179 with 7 in byte 2 and the state in byte 3. State 0, 1 and 2 go out
        /// as given. Any other value leaves byte 3 at zero, the same as 0.
        /// </summary>
        public void SetRedIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int setlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (setlightdevselect == -1)
                {
                    return;
                }

                byte[] slreport = new byte[devices[setlightdevselect].WriteLength];

                for (int i = 0; i < devices[setlightdevselect].WriteLength; i++)
                {
                    slreport[i] = 0; //clear out the array.
                }

                slreport[0] = 0; //report ID;
                slreport[1] = 179;
                slreport[2] = 7;
                if (State == 1)
                {
                    slreport[3] = 1;
                }
                else if (State == 0)
                {
                    slreport[3] = 0;
                }
                else if (State == 2)
                {
                    slreport[3] = 2;
                }

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[setlightdevselect].WriteData(slreport);
                }
            }
        }

        /// <summary>
        /// Same report as SetRedIndicator except that byte 2 is 6 instead of 7. A State outside 0
        /// to 2 goes out as 0.
        /// </summary>
        public void SetGreenIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int setlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (setlightdevselect == -1)
                {
                    return;
                }

                byte[] slreport = new byte[devices[setlightdevselect].WriteLength];

                for (int i = 0; i < devices[setlightdevselect].WriteLength; i++)
                {
                    slreport[i] = 0; //clear out the array.
                }

                slreport[0] = 0; //report ID;
                slreport[1] = 179;
                slreport[2] = 6;
                if (State == 1)
                {
                    slreport[3] = 1;
                }
                else if (State == 0)
                {
                    slreport[3] = 0;
                }
                else if (State == 2)
                {
                    slreport[3] = 2;
                }

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[setlightdevselect].WriteData(slreport);
                }
            }
        }

        /// <summary>
        /// Maps a 1-based ButtonID to an LED index in groups of six, with each group starting at a
        /// multiple of 8. IDs 1 to 6 give 0 to 5, 7 to 12 give 8 to 13, 13 to 18 give 16 to 21, and
        /// 19 to 24 give 24 to 29. Bank 1 adds 32. Example: ButtonID 9 in bank 1 gives 10 + 32 =
        /// 42. GetButtonStates reads the same bit layout, so ButtonID n matches ButtonStates[n -
        /// 1].
        /// </summary>
        public void SetBacklightLED(int ConnectedDeviceIndex, int ButtonID, int Bank, int State)
        {
            // Stays 0 for a ButtonID outside 1 to 24. The range check further down then skips the
            // write, so an out-of-range id never reaches the device as LED 0.
            int ledID = 0;
            if (ButtonID == 1)
            {
                ledID = 0;
            }
            if (ButtonID == 2)
            {
                ledID = 1;
            }
            if (ButtonID == 3)
            {
                ledID = 2;
            }
            if (ButtonID == 4)
            {
                ledID = 3;
            }
            if (ButtonID == 5)
            {
                ledID = 4;
            }
            if (ButtonID == 6)
            {
                ledID = 5;
            }
            if (ButtonID == 7)
            {
                ledID = 8;
            }
            if (ButtonID == 8)
            {
                ledID = 9;
            }
            if (ButtonID == 9)
            {
                ledID = 10;
            }
            if (ButtonID == 10)
            {
                ledID = 11;
            }
            if (ButtonID == 11)
            {
                ledID = 12;
            }
            if (ButtonID == 12)
            {
                ledID = 13;
            }
            if (ButtonID == 13)
            {
                ledID = 16;
            }
            if (ButtonID == 14)
            {
                ledID = 17;
            }
            if (ButtonID == 15)
            {
                ledID = 18;
            }
            if (ButtonID == 16)
            {
                ledID = 19;
            }
            if (ButtonID == 17)
            {
                ledID = 20;
            }
            if (ButtonID == 18)
            {
                ledID = 21;
            }
            if (ButtonID == 19)
            {
                ledID = 24;
            }
            if (ButtonID == 20)
            {
                ledID = 25;
            }
            if (ButtonID == 21)
            {
                ledID = 26;
            }
            if (ButtonID == 22)
            {
                ledID = 27;
            }
            if (ButtonID == 23)
            {
                ledID = 28;
            }
            if (ButtonID == 24)
            {
                ledID = 29;
            }

            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                // Only Bank 1 shifts the index. Every other Bank value addresses the first bank.
                if (Bank == 1)
                {
                    ledID = ledID + 32;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] breport = new byte[devices[backlightdevselect].WriteLength];

                for (int i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    breport[i] = 0x00; //clear out the array.
                }

                // State must be 0, 1 or 2 and ButtonID must be 1 to 24, otherwise the method ends
                // without writing. Byte 0 stays at the zero set by the clearing loop.
                if (((State >= 0) && (State <= 2)) && ((ButtonID >= 1) && (ButtonID <= 24)))
                {
                    breport[1] = 181;
                    breport[2] = (byte)ledID;
                    breport[3] = (byte)State;

                    int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    {
                        res = devices[backlightdevselect].WriteData(breport);
                    }
                }
            }
        }

        /// <summary>
        /// Sends command 187 with one intensity byte per bank. Each int is cast to byte in the
        /// default unchecked context, so only its low eight bits are sent: 300 becomes 44 and -1
        /// becomes 255. No range check is made.
        /// </summary>
        public void SetBacklightIntensity(int ConnectedDeviceIndex, int Bank1Intensity, int Bank2Intensity)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] binreport = new byte[devices[backlightdevselect].WriteLength];
                int i;
                for (i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    binreport[i] = 0x00; //clear out the array.
                }

                binreport[0] = 0; //report ID
                binreport[1] = 187;
                binreport[2] = (byte)Bank1Intensity;
                binreport[3] = (byte)Bank2Intensity;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(binreport);
                }
            }
        }

        /// <summary>
        /// Sends command 180 with Frequency in byte 2. The value is cast to byte in the same way as
        /// the intensities in SetBacklightIntensity.
        /// </summary>
        public void SetFlashFrequency(int ConnectedDeviceIndex, int Frequency)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] binreport = new byte[devices[backlightdevselect].WriteLength];
                int i;
                for (i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    binreport[i] = 0x00; //clear out the array.
                }

                binreport[0] = 0; //report ID
                binreport[1] = 180;
                binreport[2] = (byte)Frequency;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(binreport);
                }
            }
        }

        /// <summary>
        /// Sends command 199 with 1 in byte 2 and nothing else. The method returns void, so the
        /// result of the write is not passed back to the caller.
        /// </summary>
        public void SaveBacklightState(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] breport = new byte[devices[backlightdevselect].WriteLength];

                for (int i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    breport[i] = 0x00; //clear out the array.
                }

                breport[0] = 0; //report ID;
                breport[1] = 199;
                breport[2] = 1;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(breport);
                }
            }
        }

        /// <summary>
        /// Sends command 177 with no data bytes. timer1_Tick raises GenerateReportData, JogChange
        /// and ShuttleChange for any input report whose byte 2 has bit 1 set, and only while
        /// Enabled keeps the timer running.
        /// </summary>
        public void GenerateReport(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] breport = new byte[devices[backlightdevselect].WriteLength];

                for (int i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    breport[i] = 0x00; //clear out the array.
                }

                breport[0] = 0; //report ID;
                breport[1] = 177;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(breport);
                }
            }
        }

        /// <summary>
        /// Builds a row mask with Row1 as bit 0, Row2 as bit 1 and Row3 as bit 2, then sends it
        /// with the bank number under command 182.
        /// </summary>
        public void SetRowsOfBacklights(int ConnectedDeviceIndex, int Bank, bool Row1, bool Row2, bool Row3)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte rpreport = 0x00;

                // The string always has six binary digits: three zeros, then Row3, Row2 and Row1.
                // Example: Row1 and Row3 set give 000101, which Convert.ToByte with base 2 turns
                // into 5.
                string bin = "";
                bin += "0";
                bin += "0";
                bin += "0";

                if (Row3 == true)
                {
                    bin += "1";
                }
                else
                {
                    bin += "0";
                }

                if (Row2 == true)
                {
                    bin += "1";
                }
                else
                {
                    bin += "0";
                }

                if (Row1 == true)
                {
                    bin += "1";
                }
                else
                {
                    bin += "0";
                }

                rpreport = Convert.ToByte(bin, 2);

                byte[] rpreport2 = new byte[devices[backlightdevselect].WriteLength];
                for (int i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    rpreport2[i] = 0x00; //clear out the array.
                }

                rpreport2[0] = 0; //report ID
                rpreport2[1] = 182;
                // Bank is cast to byte unchecked. SetAllBlue and SetAllRed send this same command
                // with bank 0 and bank 1 respectively, and a mask of 0xFF or 0.
                rpreport2[2] = (byte)Bank;
                rpreport2[3] = rpreport;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(rpreport2);
                }
            }
        }

        /// <summary>
        /// Sends command 184 with no data bytes. This class tracks no backlight state of its own.
        /// </summary>
        public void ToggleBacklights(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int backlightdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (backlightdevselect == -1)
                {
                    return;
                }

                byte[] breport = new byte[devices[backlightdevselect].WriteLength];

                for (int i = 0; i < devices[backlightdevselect].WriteLength; i++)
                {
                    breport[i] = 0x00; //clear out the array.
                }

                breport[0] = 0; //report ID;
                breport[1] = 184;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[backlightdevselect].WriteData(breport);
                }
            }
        }

        //OnOff = true turns on all blue LEDs, OnOff = false turns off all blue LEDs
        public void SetAllBlue(int ConnectedDeviceIndex, bool OnOff)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int LEDdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (LEDdevselect == -1)
                {
                    return;
                }

                // Uses command 182 with bank 0, the same report SetRowsOfBacklights sends, but
                // sets or clears every mask bit rather than only the three row bits.
                byte LED = 0x00;
                if (OnOff == true)
                {
                    LED = 0xFF;
                }

                byte[] rpreport2 = new byte[devices[LEDdevselect].WriteLength];
                for (int i = 0; i < devices[LEDdevselect].WriteLength; i++)
                {
                    rpreport2[i] = 0x00; //clear out the array.
                }

                rpreport2[0] = 0; //report ID
                rpreport2[1] = 182;
                rpreport2[2] = 0;
                rpreport2[3] = LED;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[LEDdevselect].WriteData(rpreport2);
                }
            }
        }

        //OnOff = true turns on all Red LEDs, OnOff = false turns off all Red LEDs
        public void SetAllRed(int ConnectedDeviceIndex, bool OnOff)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int LEDdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (LEDdevselect == -1)
                {
                    return;
                }

                // Identical to SetAllBlue except that byte 2 selects bank 1.
                byte LED = 0x00;
                if (OnOff == true)
                {
                    LED = 0xFF;
                }

                byte[] rpreport2 = new byte[devices[LEDdevselect].WriteLength];
                for (int i = 0; i < devices[LEDdevselect].WriteLength; i++)
                {
                    rpreport2[i] = 0x00; //clear out the array.
                }

                rpreport2[0] = 0; //report ID
                rpreport2[1] = 182;
                rpreport2[2] = 1;
                rpreport2[3] = LED;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[LEDdevselect].WriteData(rpreport2);
                }
            }
        }

        /// <summary>
        /// Sends command 0xC9 followed by the layout of a USB HID boot keyboard report. Byte 2 is
        /// the modifier mask, byte 3 is zero, and bytes 4 to 9 hold six key codes. Modifiers use
        /// the standard bits: LeftCtrl 0x01, LeftShift 0x02, LeftAlt 0x04, LeftGUI 0x08, and the
        /// right-hand keys 0x10 to 0x80 in the same order. Example: LeftCtrl with RightShift gives
        /// 0x21.
        /// </summary>
        public void SendKeystrokes(int ConnectedDeviceIndex, bool LeftCtrl, bool LeftShift, bool LeftAlt, bool LeftGUI, bool RightCtrl, bool RightShift, bool RightAlt, bool RightGUI, byte Hid1, byte Hid2, byte Hid3, byte Hid4, byte Hid5, byte Hid6)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int keyboarddevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (keyboarddevselect == -1)
                {
                    return;
                }

                byte modifierreport = 0;

                if (LeftCtrl == true)
                {
                    modifierreport |= 1;
                }

                if (LeftShift == true)
                {
                    modifierreport |= 2;
                }

                if (LeftAlt == true)
                {
                    modifierreport |= 4;
                }
                if (LeftGUI == true)
                {
                    modifierreport |= 8;
                }

                if (RightCtrl == true)
                {
                    modifierreport |= 0x10;
                }

                if (RightShift == true)
                {
                    modifierreport |= 0x20;
                }

                if (RightAlt == true)
                {
                    modifierreport |= 0x40;
                }

                if (RightGUI == true)
                {
                    modifierreport |= 0x80;
                }

                byte[] preport = new byte[devices[keyboarddevselect].WriteLength];

                for (int i = 0; i < devices[keyboarddevselect].WriteLength; i++)
                {
                    preport[i] = 0x00; //clear out the array.
                }

                preport[0] = 0; //report ID
                preport[1] = 0xC9;
                preport[2] = modifierreport;
                preport[3] = 0;
                preport[4] = Hid1;
                preport[5] = Hid2;
                preport[6] = Hid3;
                preport[7] = Hid4;
                preport[8] = Hid5;
                preport[9] = Hid6;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[keyboarddevselect].WriteData(preport);
                }
            }
        }

        /// <summary>
        /// Packs the five buttons into bits 0 to 4 of byte 2, from LeftButton at 0x01 to XButton2
        /// at 0x10. MouseX, MouseY and WheelY then follow under command 0xCB.
        /// </summary>
        public void SendMouse(int ConnectedDeviceIndex, bool LeftButton, bool RightButton, bool CenterButton, bool XButton1, bool XButton2, byte MouseX, byte MouseY, byte WheelY)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int mousedevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (mousedevselect == -1)
                {
                    return;
                }

                byte buttonswitches = 0;

                if (LeftButton == true)
                {
                    buttonswitches |= 0x1;
                }

                if (RightButton == true)
                {
                    buttonswitches |= 0x2;
                }

                if (CenterButton == true)
                {
                    buttonswitches |= 0x4;
                }

                if (XButton1 == true)
                {
                    buttonswitches |= 0x08;
                }

                if (XButton2 == true)
                {
                    buttonswitches |= 0x10;
                }

                // There is no clearing loop here, because a new C# byte array is already all
                // zeros. Byte 5, and every byte after 6, goes out as 0.
                byte[] preport = new byte[devices[mousedevselect].WriteLength];

                preport[0] = 0; //report ID
                preport[1] = 0xCB;
                preport[2] = buttonswitches;
                preport[3] = MouseX;
                preport[4] = MouseY;
                preport[6] = WheelY;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[mousedevselect].WriteData(preport);
                }
            }
        }

        /// <summary>
        /// Sends command 0xCA with five axis bytes, 32 button bits in bytes 7 to 10 and Hat in byte
        /// 12. GameButtons needs at least 32 elements. A shorter array throws
        /// IndexOutOfRangeException and null throws NullReferenceException, both before anything is
        /// written.
        /// </summary>
        public void SendJoystick(int ConnectedDeviceIndex, byte JoystickX, byte JoystickY, byte JoystickZrot, byte JoystickZ, byte Slider, byte Hat, bool[] GameButtons)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int joystickdevselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (joystickdevselect == -1)
                {
                    return;
                }

                byte group1 = 0x00;
                byte group2 = 0x00;
                byte group3 = 0x00;
                byte group4 = 0x00;

                // Button n sets bit n mod 8 of group n / 8. Adding distinct powers of two gives
                // the same result as OR-ing them. Example: buttons 0 and 9 set give group1 0x01
                // and group2 0x02.
                if (GameButtons[0] == true)
                {
                    group1 = (byte)(group1 + 0x01);
                }

                if (GameButtons[1] == true)
                {
                    group1 = (byte)(group1 + 0x02);
                }

                if (GameButtons[2] == true)
                {
                    group1 = (byte)(group1 + 0x04);
                }

                if (GameButtons[3] == true)
                {
                    group1 = (byte)(group1 + 0x08);
                }

                if (GameButtons[4] == true)
                {
                    group1 = (byte)(group1 + 0x10);
                }

                if (GameButtons[5] == true)
                {
                    group1 = (byte)(group1 + 0x20);
                }

                if (GameButtons[6] == true)
                {
                    group1 = (byte)(group1 + 0x40);
                }

                if (GameButtons[7] == true)
                {
                    group1 = (byte)(group1 + 0x80);
                }

                if (GameButtons[8] == true)
                {
                    group2 = (byte)(group2 + 0x01);
                }

                if (GameButtons[9] == true)
                {
                    group2 = (byte)(group2 + 0x02);
                }

                if (GameButtons[10] == true)
                {
                    group2 = (byte)(group2 + 0x04);
                }

                if (GameButtons[11] == true)
                {
                    group2 = (byte)(group2 + 0x08);
                }

                if (GameButtons[12] == true)
                {
                    group2 = (byte)(group2 + 0x10);
                }

                if (GameButtons[13] == true)
                {
                    group2 = (byte)(group2 + 0x20);
                }

                if (GameButtons[14] == true)
                {
                    group2 = (byte)(group2 + 0x40);
                }

                if (GameButtons[15] == true)
                {
                    group2 = (byte)(group2 + 0x80);
                }

                if (GameButtons[16] == true)
                {
                    group3 = (byte)(group3 + 0x01);
                }

                if (GameButtons[17] == true)
                {
                    group3 = (byte)(group3 + 0x02);
                }

                if (GameButtons[18] == true)
                {
                    group3 = (byte)(group3 + 0x04);
                }

                if (GameButtons[19] == true)
                {
                    group3 = (byte)(group3 + 0x08);
                }

                if (GameButtons[20] == true)
                {
                    group3 = (byte)(group3 + 0x10);
                }

                if (GameButtons[21] == true)
                {
                    group3 = (byte)(group3 + 0x20);
                }

                if (GameButtons[22] == true)
                {
                    group3 = (byte)(group3 + 0x40);
                }

                if (GameButtons[23] == true)
                {
                    group3 = (byte)(group3 + 0x80);
                }

                if (GameButtons[24] == true)
                {
                    group4 = (byte)(group4 + 0x01);
                }

                if (GameButtons[25] == true)
                {
                    group4 = (byte)(group4 + 0x02);
                }

                if (GameButtons[26] == true)
                {
                    group4 = (byte)(group4 + 0x04);
                }

                if (GameButtons[27] == true)
                {
                    group4 = (byte)(group4 + 0x08);
                }

                if (GameButtons[28] == true)
                {
                    group4 = (byte)(group4 + 0x10);
                }

                if (GameButtons[29] == true)
                {
                    group4 = (byte)(group4 + 0x20);
                }

                if (GameButtons[30] == true)
                {
                    group4 = (byte)(group4 + 0x40);
                }

                if (GameButtons[31] == true)
                {
                    group4 = (byte)(group4 + 0x80);
                }

                byte[] preport = new byte[devices[joystickdevselect].WriteLength];
                for (int j = 0; j < devices[joystickdevselect].WriteLength; j++)
                {
                    preport[j] = 0x00;
                }

                preport[0] = 0;
                preport[1] = 0xCA;
                // XOR with 0x7F, then the distance from 255. Traced: 0 gives 128, 127 gives 255,
                // 128 gives 0, and 255 gives 127.
                preport[2] = (byte)Math.Abs(((JoystickX ^ 0x7F) - 255));   //Flip x-axis
                // The other axes are only XOR-ed with 0x7F, which swaps the two halves of the
                // range and reverses each: 0 gives 127, 127 gives 0, 128 gives 255, and 255 gives
                // 128.
                preport[3] = (byte)(JoystickY ^ 0x7F);
                preport[4] = (byte)(JoystickZrot ^ 0x7F);
                preport[5] = (byte)(JoystickZ ^ 0x7F);
                preport[6] = (byte)(Slider ^ 0x7F);
                preport[7] = group1;
                preport[8] = group2;
                preport[9] = group3;
                preport[10] = group4;
                // Byte 11, between the buttons and the hat, stays zero.
                preport[11] = 0;
                preport[12] = Hat;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[joystickdevselect].WriteData(preport);
                }
            }
        }

        /// <summary>
        /// Sends command 0xEE with zero data bytes. ConnectedDevices is left unchanged here. Only
        /// an error 307 for the unit, through HandlePIEHidError, or a later Enumerate changes the
        /// entry.
        /// </summary>
        public void RebootDevice(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int rebootselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (rebootselect == -1)
                {
                    return;
                }

                byte[] report = new byte[devices[rebootselect].WriteLength];

                for (int i = 0; i < devices[rebootselect].WriteLength; i++)
                {
                    report[i] = 0x00;
                }

                report[0] = 0;
                report[1] = 0xEE;
                report[2] = 0x00;
                report[3] = 0x00;

                int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    res = devices[rebootselect].WriteData(report);
                }
            }
        }

        /// <summary>
        /// Sends command 0xCC with 0 for PID 0x426 or 2 for PID 0x428. Any other desiredPID does
        /// nothing. The entry's Pid and interface flags are not updated here; they change only when
        /// a later Enumerate sees the unit with its new PID.
        /// </summary>
        public void ChangePID(int ConnectedDeviceIndex, int desiredPID)
        {
            if (ConnectedDevices != null)
            {
                if (ConnectedDevices.Count() <= 0)
                {
                    return;
                }
                if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }

                if ((TargetProductID != (ConnectedDevices[ConnectedDeviceIndex].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[ConnectedDeviceIndex].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                int pidselect = ConnectedDevices[ConnectedDeviceIndex].PieHandle;

                if (pidselect == -1)
                {
                    return;
                }

                switch (desiredPID)
                {
                    case 0x426:
                    case 0x428:
                        byte[] piddata = new byte[devices[pidselect].WriteLength];

                        for (int i = 0; i < devices[pidselect].WriteLength; i++)
                        {
                            piddata[i] = 0x00;
                        }

                        piddata[0] = 0;
                        piddata[1] = 0xCC;
                        if (desiredPID == 0x426)
                        {
                            piddata[2] = 0x00;
                        }
                        if (desiredPID == 0x428)
                        {
                            piddata[2] = 0x02;
                        }

                        int res = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                        while (res == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        {
                            res = devices[pidselect].WriteData(piddata);
                        }
                        break;
                }
            }
        }
        
        /// <summary>
        /// Runs every 50 ms on the UI thread. It first raises any pending unplug event. Then, for
        /// each connected unit, it drains every queued input report and raises events by comparing
        /// each report with the unit's previous one in lastdata.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs args)
        {
            // Raised here, on the tick after HandlePIEHidError recorded the removal. Only one flag
            // and one record exist, so if two units go between ticks, only the later one is
            // reported.
            if (disconnecteddevice)
            {
                XKeyPlugEventArgs plugeventargs = new XKeyPlugEventArgs();
                plugeventargs.PID = removeddevice.Pid;
                plugeventargs.UID = removeddevice.UnitID;
                plugeventargs.PIEHandle = removeddevice.PieHandle;
                OnDeviceUnPlug(plugeventargs);
                disconnecteddevice = false;
            }

            // With no units the tick ends here, but after the unplug step, so removing the last
            // unit is still reported.
            if ((ConnectedDevices == null) || (ConnectedDevices.Count() == 0))
            {
                return;
            }

            for (int k = 0; k < ConnectedDevices.Count(); k++)
            {
                if (ConnectedDevices[k].PieHandle == -1)
                {
                    continue;
                }

                // A unit that fails the PID or unit-id target ends the whole tick with return
                // rather than skipping to the next unit. Units after it in ConnectedDevices are
                // not read on this tick.
                if ((TargetProductID != (ConnectedDevices[k].Pid)) && (TargetProductID != -1))
                {
                    return;
                }

                if ((TargetUnitID != (ConnectedDevices[k].UnitID)) && (TargetUnitID != -1))
                {
                    return;
                }

                // ReadData returns 0 while a report is available. The inner loop handles every
                // queued report in arrival order, and lastdata is updated at the end of each pass
                // so that the next report is compared with this one.
                int selectdev = ConnectedDevices[k].PieHandle;
                byte[] tempdata = null;
                //Loop unit no more reads. Retrun other than 0, error or no more data to read.

                while (devices[selectdev].ReadData(ref tempdata) == 0)
                {
                    if ((TargetProductID != (devices[selectdev].Pid)) && (TargetProductID != -1))
                    {
                        //Exit while loop. Since not target Pid.
                        break; //exit while loop
                    }
                    
                    bool generateddata = false;

                    // A byte-2 value above 3 ends the whole tick at once. lastdata is not updated
                    // for this report, and later units wait until the next tick.
                    if (tempdata[2] > 3)
                    {
                        //not yet defined
                        return;
                    }

                    // Bit 1 of byte 2 marks a generated report, and values 2 and 3 both have it
                    // set.
                    if ((tempdata[2] == 0x2) || (tempdata[2] == 0x3))
                    {
                        generateddata = true;
                    }

                    // Byte 1 carries the unit id. Storing it before any event means handlers
                    // already see the id from this report.
                    ConnectedDevices[k].UnitID = tempdata[1];   //Store UID of device
                    // Bytes 9 to 12 form a big-endian 32-bit stamp. Example: bytes 00 01 02 03
                    // give 65536 + 512 + 3 = 66051. Using long keeps stamps of 2^31 and above
                    // positive.
                    long reportstamp = (16777216L * tempdata[9] + 65536 * tempdata[10] + 256 * tempdata[11] + tempdata[12]);

                    // When byte 2 differs from the last report and bit 1 is clear, ButtonChange is
                    // raised with the fixed CID 0x3F5 and a PressState taken from bit 0. A change
                    // that sets bit 1 is left to the generated-report branch below.
                    if (tempdata[2] != ConnectedDevices[k].lastdata[2])
                    {
                        byte traycheck = (byte)(tempdata[2] & 0x2);
                        if (traycheck == 0)
                        {
                            bool traystatus = true;
                            byte curstate = (byte)(tempdata[2] & 0x1);
                            if (curstate == 0)
                            {
                                traystatus = false;
                            }
                            int pid = ConnectedDevices[k].Pid;  //Store PID of device
                            int uid = ConnectedDevices[k].UnitID;   //Store UID of device
                            int cid = 0x3F5;
                            bool alt = false;
                            bool ctrl = false;
                            bool shift = false;

                            // The modifier state comes from the host keyboard at the moment the
                            // report is processed, through Control.ModifierKeys. The device report
                            // does not carry it. Each event below reads it the same way.
                            if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                            {
                                alt = true;
                            }

                            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                            {
                                ctrl = true;
                            }

                            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                            {
                                shift = true;
                            }

                            XKeyEventArgs e = new XKeyEventArgs(alt, ctrl, shift);
                            e.PID = pid;
                            e.UID = uid;
                            e.CID = cid;
                            e.PIEHandle = ConnectedDevices[k].PieHandle;
                            e.PressState = traystatus;
                            e.GeneratedData = generateddata;
                            e.TimeStamp = reportstamp;
                            // GetButtonStates compares with lastdata, which still holds the
                            // previous report at this point.
                            e.ButtonStates = GetButtonStates(tempdata, k);
                            if (_OnButtonChange != null)
                            {
                                _OnButtonChange(e);
                            }
                        }
                    }

                    // For a generated report, GenerateReportData, JogChange and ShuttleChange are
                    // raised whether or not jog or shuttle changed, with CID 0 and PressState
                    // false.
                    if (generateddata == true)
                    {
                        bool alt = false;
                        bool ctrl = false;
                        bool shift = false;

                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                        {
                            alt = true;
                        }

                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                        {
                            ctrl = true;
                        }

                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            shift = true;
                        }

                        XKeyEventArgs e = new XKeyEventArgs(alt, ctrl, shift);
                        e.PID = ConnectedDevices[k].Pid;
                        e.UID = ConnectedDevices[k].UnitID;
                        e.CID = 0;
                        e.PIEHandle = ConnectedDevices[k].PieHandle;
                        e.PressState = false;
                        e.GeneratedData = generateddata;
                        e.TimeStamp = reportstamp;
                        e.ButtonStates = GetButtonStates(tempdata, k);
                        if (_OnGenerateReportData != null)
                        {
                            _OnGenerateReportData(e);
                        }

                        XKeyJogArgs e2 = new XKeyJogArgs(alt, ctrl, shift);
                        e2.PID = ConnectedDevices[k].Pid;
                        e2.UID = ConnectedDevices[k].UnitID;
                        e2.PIEHandle = ConnectedDevices[k].PieHandle;
                        e2.GeneratedData = generateddata;
                        e2.TimeStamp = reportstamp;
                        e2.Jog = tempdata[7];
                        if (_OnJogChange != null)
                        {
                            _OnJogChange(e2);
                        }

                        XKeyShuttleArgs e3 = new XKeyShuttleArgs(alt, ctrl, shift);
                        e3.PID = ConnectedDevices[k].Pid;
                        e3.UID = ConnectedDevices[k].UnitID;
                        e3.PIEHandle = ConnectedDevices[k].PieHandle;
                        e3.GeneratedData = generateddata;
                        e3.TimeStamp = reportstamp;
                        // Shuttle is byte 8 read as signed: values above 128 have 256 subtracted,
                        // so 255 gives -1 and 250 gives -6, while 128 stays 128. ShuttleRaw keeps
                        // the byte unchanged.
                        e3.Shuttle = tempdata[8];
                        if (tempdata[8] > 128)
                        {
                            e3.Shuttle = tempdata[8] - 256;
                        }
                        e3.ShuttleRaw = tempdata[8];
                        if (_OnShuttleChange != null)
                        {
                            _OnShuttleChange(e3);
                        }
                    }

                    // Set when a press or release in this report has already raised JogChange or
                    // ShuttleChange, so the standalone checks after the loop stay quiet. Each
                    // press or release checks jog and shuttle again, so two buttons pressed in one
                    // report raise the jog event twice if the jog byte also changed.
                    bool reportsend = false;

                    // Only the low three bits of each of bytes 3 to 6 are examined here, giving
                    // indexes 0 to 11. GetButtonStates reads six bits per byte for ButtonStates.
                    int states = 4;
                    int statelength = 3;
                    for (int i = 0; i < states; i++)
                    {
                        for (int j = 0; j < statelength; j++)
                        {
                            // Mask for bit j: 1, 2 or 4.
                            int position = (int)Math.Pow(2, j);

                            // Example: i = 2 and j = 1 test mask 2 of byte 5, which gives index 7,
                            // and the switch maps that to CID 1008.
                            int currentindex = statelength * i + j;
                            byte currentstate = (byte)(tempdata[i + 3] & position);
                            byte laststate = (byte)(ConnectedDevices[k].lastdata[i + 3] & position);
                            // 0 means released both times, 1 a press, 2 a hold and 3 a release.
                            // Only 1 and 3 raise events here.
                            int changetype = 0;

                            if ((currentstate != 0x00) && (laststate == 0x00))
                            {
                                changetype = 1; //button press
                            }
                            else if ((currentstate != 0x00) && (laststate != 0x00))
                            {
                                changetype = 2; //button hold
                            }
                            else if ((currentstate == 0x00) && (laststate != 0x00))
                            {
                                changetype = 3; //button release
                            }

                            int pid = ConnectedDevices[k].Pid;  //Store PID of device
                            int uid = ConnectedDevices[k].UnitID;   //Store UID of device

                            int cid = 0; //invalid unit switch index, used with enumeration            
                            // The CID is 1001 plus the index for indexes 0 to 11. With the loop
                            // bounds above, the default of 0 is never kept.
                            switch (currentindex)
                            {
                                case 0:
                                    cid = 1001;
                                    break;
                                case 1:
                                    cid = 1002;
                                    break;
                                case 2:
                                    cid = 1003;
                                    break;
                                case 3:
                                    cid = 1004;
                                    break;
                                case 4:
                                    cid = 1005;
                                    break;
                                case 5:
                                    cid = 1006;
                                    break;
                                case 6:
                                    cid = 1007;
                                    break;
                                case 7:
                                    cid = 1008;
                                    break;
                                case 8:
                                    cid = 1009;
                                    break;
                                case 9:
                                    cid = 1010;
                                    break;
                                case 10:
                                    cid = 1011;
                                    break;
                                case 11:
                                    cid = 1012;
                                    break;
                            }

                            if (changetype == 1)
                            {
                                bool alt = false;
                                bool ctrl = false;
                                bool shift = false;

                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                {
                                    alt = true;
                                }

                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                {
                                    ctrl = true;
                                }

                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                {
                                    shift = true;
                                }

                                XKeyEventArgs e = new XKeyEventArgs(alt, ctrl, shift);
                                e.PID = pid;
                                e.UID = uid;
                                e.CID = cid;
                                e.PIEHandle = ConnectedDevices[k].PieHandle;
                                e.PressState = true;
                                e.GeneratedData = generateddata;
                                e.TimeStamp = reportstamp;
                                e.ButtonStates = GetButtonStates(tempdata, k);
                                if (_OnButtonChange != null)
                                {
                                    _OnButtonChange(e);
                                }

                                // A press also reports a jog or shuttle change that arrived in the
                                // same report. The release branch below does the same.
                                if (tempdata[7] != ConnectedDevices[k].lastdata[7])
                                {
                                    XKeyJogArgs e2 = new XKeyJogArgs(alt, ctrl, shift);
                                    e2.PID = pid;
                                    e2.UID = uid;
                                    e2.PIEHandle = ConnectedDevices[k].PieHandle;
                                    e2.GeneratedData = generateddata;
                                    e2.TimeStamp = reportstamp;
                                    e2.Jog = tempdata[7];
                                    if (_OnJogChange != null)
                                    {
                                        _OnJogChange(e2);
                                        reportsend = true;
                                    }
                                }

                                if (tempdata[8] != ConnectedDevices[k].lastdata[8])
                                {
                                    XKeyShuttleArgs e3 = new XKeyShuttleArgs(alt, ctrl, shift);
                                    e3.PID = pid;
                                    e3.UID = uid;
                                    e3.PIEHandle = ConnectedDevices[k].PieHandle;
                                    e3.GeneratedData = generateddata;
                                    e3.TimeStamp = reportstamp;
                                    if (tempdata[8] > 128)
                                    {
                                        e3.Shuttle = tempdata[8] - 256;
                                    }
                                    else
                                    {
                                        e3.Shuttle = tempdata[8];
                                    }
                                    e3.ShuttleRaw = tempdata[8];
                                    if (_OnShuttleChange != null)
                                    {
                                        _OnShuttleChange(e3);
                                        reportsend = true;
                                    }
                                }
                            }

                            if (changetype == 3)
                            {
                                bool alt = false;
                                bool ctrl = false;
                                bool shift = false;

                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                                {
                                    alt = true;
                                }

                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                                {
                                    ctrl = true;
                                }

                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                                {
                                    shift = true;
                                }

                                XKeyEventArgs e = new XKeyEventArgs(alt, ctrl, shift);
                                e.PID = pid;
                                e.UID = uid;
                                e.CID = cid;
                                e.PIEHandle = ConnectedDevices[k].PieHandle;
                                e.PressState = false;
                                e.GeneratedData = generateddata;
                                e.TimeStamp = reportstamp;
                                e.ButtonStates = GetButtonStates(tempdata, k);
                                if (_OnButtonChange != null)
                                {
                                    _OnButtonChange(e);
                                }

                                if (tempdata[7] != ConnectedDevices[k].lastdata[7])
                                {
                                    XKeyJogArgs e2 = new XKeyJogArgs(alt, ctrl, shift);
                                    e2.PID = pid;
                                    e2.UID = uid;
                                    e2.PIEHandle = ConnectedDevices[k].PieHandle;
                                    e2.GeneratedData = generateddata;
                                    e2.TimeStamp = reportstamp;
                                    e2.Jog = tempdata[7];
                                    if (_OnJogChange != null)
                                    {
                                        _OnJogChange(e2);
                                        reportsend = true;
                                    }
                                }

                                if (tempdata[8] != ConnectedDevices[k].lastdata[8])
                                {
                                    XKeyShuttleArgs e3 = new XKeyShuttleArgs(alt, ctrl, shift);
                                    e3.PID = pid;
                                    e3.UID = uid;
                                    e3.PIEHandle = ConnectedDevices[k].PieHandle;
                                    e3.GeneratedData = generateddata;
                                    e3.TimeStamp = reportstamp;
                                    if (tempdata[8] > 128)
                                    {
                                        e3.Shuttle = tempdata[8] - 256;
                                    }
                                    else
                                    {
                                        e3.Shuttle = tempdata[8];
                                    }
                                    e3.ShuttleRaw = tempdata[8];
                                    if (_OnShuttleChange != null)
                                    {
                                        _OnShuttleChange(e3);
                                        reportsend = true;
                                    }
                                }
                            }
                        }
                    }

                    // Jog or shuttle movement in a report with no press or release is reported
                    // here. Both checks compare with the old lastdata, which is overwritten only
                    // after them.
                    if ((tempdata[7] != ConnectedDevices[k].lastdata[7]) && (reportsend == false)) //if jog knob OR shuttle have changed, generate event jog_changed event
                    {
                        bool alt = false;
                        bool ctrl = false;
                        bool shift = false;

                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                        {
                            alt = true;
                        }

                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                        {
                            ctrl = true;
                        }

                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            shift = true;
                        }

                        XKeyJogArgs e2 = new XKeyJogArgs(alt, ctrl, shift);
                        e2.PID = ConnectedDevices[k].Pid;
                        e2.UID = ConnectedDevices[k].UnitID;
                        e2.PIEHandle = ConnectedDevices[k].PieHandle;
                        e2.GeneratedData = generateddata;
                        e2.TimeStamp = reportstamp;
                        e2.Jog = tempdata[7];
                        if(_OnJogChange!=null)
                        {
                            _OnJogChange(e2);
                        }
                    }
                    if ((tempdata[8] != ConnectedDevices[k].lastdata[8]) && (reportsend == false))
                    {
                        bool alt = false;
                        bool ctrl = false;
                        bool shift = false;

                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                        {
                            alt = true;
                        }

                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                        {
                            ctrl = true;
                        }

                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            shift = true;
                        }

                        XKeyShuttleArgs e3 = new XKeyShuttleArgs(alt, ctrl, shift);
                        e3.PID = ConnectedDevices[k].Pid;
                        e3.UID = ConnectedDevices[k].UnitID;
                        e3.PIEHandle = ConnectedDevices[k].PieHandle;
                        e3.GeneratedData = generateddata;
                        e3.TimeStamp = reportstamp;
                        e3.ShuttleRaw = tempdata[8];
                        if (tempdata[8] > 128)
                        {
                            e3.Shuttle = tempdata[8] - 256;
                        }
                        else
                        {
                            e3.Shuttle = tempdata[8];
                        }
                        if (_OnShuttleChange != null)
                        {
                            _OnShuttleChange(e3);
                        }
                    }

                    // Copies ReadLength bytes of this report into lastdata, so the next report, on
                    // this tick or a later one, is compared with it.
                    for (int i = 0; i < devices[selectdev].ReadLength; i++)
                    {
                        ConnectedDevices[k].lastdata[i] = tempdata[i];
                    }
                    ConnectedDevices[k].UnitID = tempdata[1];
                }
            }
        }

        //Gets the button states from an XKeypads input report
        private int[] GetButtonStates(byte[] data, int k)
        {
            // Returns 25 codes. Entries 0 to 23 come from bits 0 to 5 of bytes 3 to 6, in the same
            // order SetBacklightLED numbers its buttons. Each is coded 0 for idle, 1 for pressed
            // now, 2 for held and 3 for released now. Entry 24 is bit 0 of byte 2, as 0 or 1.
            int[] bs = new int[25];

            int states = 4;
            int statelength = 8;
            for (int i = 0; i < states; i++)
            {
                for (int j = 0; j < statelength; j++)
                {
                    int position = (int)Math.Pow(2, j);

                    // Example: byte 4 bit 2 gives index 8 + 2 = 10, which is stored in bs[8]. Bits
                    // 6 and 7 of each byte, indexes such as 6, 7, 14 and 15, have no case and are
                    // dropped.
                    int currentindex = statelength * i + j;
                    byte currentstate = (byte)(data[i + 3] & position);
                    // k selects the ConnectedDevices entry whose previous report supplies the old
                    // state. Callers must use this before lastdata is overwritten, as timer1_Tick
                    // does.
                    byte laststate = (byte)(ConnectedDevices[k].lastdata[i + 3] & position);
                    int changetype = 0;

                    if ((currentstate != 0x00) && (laststate == 0x00))
                    {
                        changetype = 1; //button press
                    }
                    else if ((currentstate != 0x00) && (laststate != 0x00))
                    {
                        changetype = 2; //button hold
                    }
                    else if ((currentstate == 0x00) && (laststate != 0x00))
                    {
                        changetype = 3; //button release
                    }

                    switch (currentindex)
                    {
                        case 0:
                            if (changetype == 0) { bs[0] = 0; }
                            if (changetype == 1) { bs[0] = 1; }
                            if (changetype == 2) { bs[0] = 2; }
                            if (changetype == 3) { bs[0] = 3; }
                            break;
                        case 1:
                            if (changetype == 0) { bs[1] = 0; }
                            if (changetype == 1) { bs[1] = 1; }
                            if (changetype == 2) { bs[1] = 2; }
                            if (changetype == 3) { bs[1] = 3; }
                            break;
                        case 2:
                            if (changetype == 0) { bs[2] = 0; }
                            if (changetype == 1) { bs[2] = 1; }
                            if (changetype == 2) { bs[2] = 2; }
                            if (changetype == 3) { bs[2] = 3; }
                            break;
                        case 3:
                            if (changetype == 0) { bs[3] = 0; }
                            if (changetype == 1) { bs[3] = 1; }
                            if (changetype == 2) { bs[3] = 2; }
                            if (changetype == 3) { bs[3] = 3; }
                            break;
                        case 4:
                            if (changetype == 0) { bs[4] = 0; }
                            if (changetype == 1) { bs[4] = 1; }
                            if (changetype == 2) { bs[4] = 2; }
                            if (changetype == 3) { bs[4] = 3; }
                            break;
                        case 5:
                            if (changetype == 0) { bs[5] = 0; }
                            if (changetype == 1) { bs[5] = 1; }
                            if (changetype == 2) { bs[5] = 2; }
                            if (changetype == 3) { bs[5] = 3; }
                            break;
                        case 8:
                            if (changetype == 0) { bs[6] = 0; }
                            if (changetype == 1) { bs[6] = 1; }
                            if (changetype == 2) { bs[6] = 2; }
                            if (changetype == 3) { bs[6] = 3; }
                            break;
                        case 9:
                            if (changetype == 0) { bs[7] = 0; }
                            if (changetype == 1) { bs[7] = 1; }
                            if (changetype == 2) { bs[7] = 2; }
                            if (changetype == 3) { bs[7] = 3; }
                            break;
                        case 10:
                            if (changetype == 0) { bs[8] = 0; }
                            if (changetype == 1) { bs[8] = 1; }
                            if (changetype == 2) { bs[8] = 2; }
                            if (changetype == 3) { bs[8] = 3; }
                            break;
                        case 11:
                            if (changetype == 0) { bs[9] = 0; }
                            if (changetype == 1) { bs[9] = 1; }
                            if (changetype == 2) { bs[9] = 2; }
                            if (changetype == 3) { bs[9] = 3; }
                            break;
                        case 12:
                            if (changetype == 0) { bs[10] = 0; }
                            if (changetype == 1) { bs[10] = 1; }
                            if (changetype == 2) { bs[10] = 2; }
                            if (changetype == 3) { bs[10] = 3; }
                            break;
                        case 13:
                            if (changetype == 0) { bs[11] = 0; }
                            if (changetype == 1) { bs[11] = 1; }
                            if (changetype == 2) { bs[11] = 2; }
                            if (changetype == 3) { bs[11] = 3; }
                            break;
                        case 16:
                            if (changetype == 0) { bs[12] = 0; }
                            if (changetype == 1) { bs[12] = 1; }
                            if (changetype == 2) { bs[12] = 2; }
                            if (changetype == 3) { bs[12] = 3; }
                            break;
                        case 17:
                            if (changetype == 0) { bs[13] = 0; }
                            if (changetype == 1) { bs[13] = 1; }
                            if (changetype == 2) { bs[13] = 2; }
                            if (changetype == 3) { bs[13] = 3; }
                            break;
                        case 18:
                            if (changetype == 0) { bs[14] = 0; }
                            if (changetype == 1) { bs[14] = 1; }
                            if (changetype == 2) { bs[14] = 2; }
                            if (changetype == 3) { bs[14] = 3; }
                            break;
                        case 19:
                            if (changetype == 0) { bs[15] = 0; }
                            if (changetype == 1) { bs[15] = 1; }
                            if (changetype == 2) { bs[15] = 2; }
                            if (changetype == 3) { bs[15] = 3; }
                            break;
                        case 20:
                            if (changetype == 0) { bs[16] = 0; }
                            if (changetype == 1) { bs[16] = 1; }
                            if (changetype == 2) { bs[16] = 2; }
                            if (changetype == 3) { bs[16] = 3; }
                            break;
                        case 21:
                            if (changetype == 0) { bs[17] = 0; }
                            if (changetype == 1) { bs[17] = 1; }
                            if (changetype == 2) { bs[17] = 2; }
                            if (changetype == 3) { bs[17] = 3; }
                            break;
                        case 24:
                            if (changetype == 0) { bs[18] = 0; }
                            if (changetype == 1) { bs[18] = 1; }
                            if (changetype == 2) { bs[18] = 2; }
                            if (changetype == 3) { bs[18] = 3; }
                            break;
                        case 25:
                            if (changetype == 0) { bs[19] = 0; }
                            if (changetype == 1) { bs[19] = 1; }
                            if (changetype == 2) { bs[19] = 2; }
                            if (changetype == 3) { bs[19] = 3; }
                            break;
                        case 26:
                            if (changetype == 0) { bs[20] = 0; }
                            if (changetype == 1) { bs[20] = 1; }
                            if (changetype == 2) { bs[20] = 2; }
                            if (changetype == 3) { bs[20] = 3; }
                            break;
                        case 27:
                            if (changetype == 0) { bs[21] = 0; }
                            if (changetype == 1) { bs[21] = 1; }
                            if (changetype == 2) { bs[21] = 2; }
                            if (changetype == 3) { bs[21] = 3; }
                            break;
                        case 28:
                            if (changetype == 0) { bs[22] = 0; }
                            if (changetype == 1) { bs[22] = 1; }
                            if (changetype == 2) { bs[22] = 2; }
                            if (changetype == 3) { bs[22] = 3; }
                            break;
                        case 29:
                            if (changetype == 0) { bs[23] = 0; }
                            if (changetype == 1) { bs[23] = 1; }
                            if (changetype == 2) { bs[23] = 2; }
                            if (changetype == 3) { bs[23] = 3; }
                            break;
                    }
                }
            }

            // Entry 24 holds only the current bit, with no press or release coding.
            byte traysw = (byte)(data[2] & 0x1);
            if (traysw == 0)
            {
                bs[24] = 0;
            }
            else
            {
                bs[24] = 1;
            }

            return bs;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Designer path: the component joins the form's container, so disposing the container
        /// disposes this component and its notification registration.
        /// </summary>
        public Xk12Jog_(IContainer container)
            : this()
        {
            container.Add(this);
        }

        /// <summary>
        /// For instances created in code. Assigning ContainerControl hooks the control's
        /// HandleCreated, so notifications are registered once its window exists.
        /// </summary>
        public Xk12Jog_(ContainerControl parentControl)
            : this()
        {
            ContainerControl = parentControl;
        }

        public ContainerControl ContainerControl
        {
            get
            {
                return parentControl;
            }

            set
            {
                // Each assignment adds another HandleCreated subscription and removes none from an
                // earlier control, and a null value throws here. If the control's handle already
                // exists, HandleCreated has already fired, so nothing registers until the handle
                // is recreated.
                parentControl = value;
                parentControl.HandleCreated += new EventHandler(this.parentControl_HandleCreated);
            }
        }

        /// <summary>
        /// Subclasses the new window and registers it for device-interface broadcasts, so
        /// MessageSnooper receives arrival messages. This runs again whenever the handle is
        /// recreated, replacing the earlier snooper and registration.
        /// </summary>
        private void parentControl_HandleCreated(Object sender, EventArgs e)
        {
            snooper = new MessageSnooper(this, parentControl.Handle);

            //Register for Device Notifications
            // Size must hold the marshalled size of the structure before it is passed to
            // RegisterDeviceNotification.
            dbi.Size = Marshal.SizeOf(dbi);
            dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            // With DEVICE_NOTIFY_ALL_INTERFACE_CLASSES, ClassGuid is ignored and arrivals of every
            // interface class are sent. The VID and PID filter is done in MessageSnooper. An
            // earlier registration of this instance is released first.
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = RegisterDeviceNotification(parentControl.Handle, dbi, Xk12Jog_.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
        }

        protected void OnDevicePlug(XKeyPlugEventArgs e)
        {
            // The delegate is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            OnDeviceChangeHandler handler = _OnDevicePlug;
            if (handler != null)
            {
                handler(e);
            }
        }

        protected void OnDeviceUnPlug(XKeyPlugEventArgs e)
        {
            // Called only from timer1_Tick, with the data HandlePIEHidError recorded in
            // removeddevice.
            OnDeviceChangeHandler handler = _OnDeviceUnplug;
            if (handler != null)
            {
                handler(e);
            }
        }

        public override ISite Site
        {
            set
            {
                base.Site = value;
                // A null site, as when the component leaves a designer, only clears the base site
                // and leaves ContainerControl unchanged.
                if (value == null)
                    return;

                // The designer host's root component, usually the form being designed, becomes the
                // parent for device notifications. A root that is not a ContainerControl is skipped.
                IDesignerHost service = value.GetService(typeof(IDesignerHost)) as IDesignerHost;
                if (service == null)
                    return;

                IComponent componentHost = service.RootComponent;
                if (componentHost is ContainerControl)
                    ContainerControl = componentHost as ContainerControl;
            }
        }

        #endregion
        #region Event Delegates & Events
        
        /// <summary>
        /// Raised for tray-bit changes and for presses and releases, but never for holds.
        /// </summary>
        public delegate void OnButtonHandler(XKeyEventArgs e);
        [Description("Executed when X-keys button is pressed or released.")]
        public event OnButtonHandler ButtonChange
        {
            // Lock-free add: combines the new handler with the value last read and swaps the
            // result in only if the field still holds that value, retrying when another thread
            // changed it in between. The remove accessor and every other event here follow the
            // same pattern.
            add { OnButtonHandler handler = _OnButtonChange; OnButtonHandler comparand; do { comparand = handler; OnButtonHandler temp = (OnButtonHandler)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnButtonHandler>(ref _OnButtonChange, temp, comparand); } while (handler != comparand); }
            remove { OnButtonHandler handler = _OnButtonChange; OnButtonHandler comparand; do { comparand = handler; OnButtonHandler temp = (OnButtonHandler)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnButtonHandler>(ref _OnButtonChange, temp, comparand); } while (handler != comparand); }
        }

        /// <summary>
        /// Shared by DevicePlug and DeviceUnplug. PIEHandle in the arguments is the unit's index in
        /// devices at the time of the event.
        /// </summary>
        public delegate void OnDeviceChangeHandler(XKeyPlugEventArgs e);
        [Description("Executed when device is plugged in.")]
        public event OnDeviceChangeHandler DevicePlug
        {
            add { OnDeviceChangeHandler handler = _OnDevicePlug; OnDeviceChangeHandler comparand; do { comparand = handler; OnDeviceChangeHandler temp = (OnDeviceChangeHandler)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnDeviceChangeHandler>(ref _OnDevicePlug, temp, comparand); } while (handler != comparand); }
            remove { OnDeviceChangeHandler handler = _OnDevicePlug; OnDeviceChangeHandler comparand; do { comparand = handler; OnDeviceChangeHandler temp = (OnDeviceChangeHandler)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnDeviceChangeHandler>(ref _OnDevicePlug, temp, comparand); } while (handler != comparand); }
        }

        [Description("Executed when device is unplugged.")]
        public event OnDeviceChangeHandler DeviceUnplug
        {
            add { OnDeviceChangeHandler handler = _OnDeviceUnplug; OnDeviceChangeHandler comparand; do { comparand = handler; OnDeviceChangeHandler temp = (OnDeviceChangeHandler)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnDeviceChangeHandler>(ref _OnDeviceUnplug, temp, comparand); } while (handler != comparand); }
            remove { OnDeviceChangeHandler handler = _OnDeviceUnplug; OnDeviceChangeHandler comparand; do { comparand = handler; OnDeviceChangeHandler temp = (OnDeviceChangeHandler)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnDeviceChangeHandler>(ref _OnDeviceUnplug, temp, comparand); } while (handler != comparand); }
        }

        /// <summary>
        /// Raised only for input reports whose byte 2 has bit 1 set.
        /// </summary>
        public delegate void OnGenerateReportData(XKeyEventArgs e);
        [Description("Generates an input report from selected device(s).")]
        public event OnGenerateReportData GenerateReportData
        {
            add { OnGenerateReportData handler = _OnGenerateReportData; OnGenerateReportData comparand; do { comparand = handler; OnGenerateReportData temp = (OnGenerateReportData)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange(ref _OnGenerateReportData, temp, comparand); } while (handler != comparand); }
            remove { OnGenerateReportData handler = _OnGenerateReportData; OnGenerateReportData comparand; do { comparand = handler; OnGenerateReportData temp = (OnGenerateReportData)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange(ref _OnGenerateReportData, temp, comparand); } while (handler != comparand); }
        }

        /// <summary>
        /// Jog carries byte 7 of the report unchanged, with no sign conversion, unlike Shuttle.
        /// </summary>
        public delegate void OnJogHandler(XKeyJogArgs e);
        [Description("Executed when X-keys Jog Knob is moved.")]
        public event OnJogHandler JogChange
        {
            add { OnJogHandler handler = _OnJogChange; OnJogHandler comparand; do { comparand = handler; OnJogHandler temp = (OnJogHandler)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnJogHandler>(ref _OnJogChange, temp, comparand); } while (handler != comparand); }
            remove { OnJogHandler handler = _OnJogChange; OnJogHandler comparand; do { comparand = handler; OnJogHandler temp = (OnJogHandler)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnJogHandler>(ref _OnJogChange, temp, comparand); } while (handler != comparand); }
        }

        public delegate void OnShuttleHandler(XKeyShuttleArgs e);
        [Description("Executed when X-keys Shuttle is moved.")]
        public event OnShuttleHandler ShuttleChange
        {
            add { OnShuttleHandler handler = _OnShuttleChange; OnShuttleHandler comparand; do { comparand = handler; OnShuttleHandler temp = (OnShuttleHandler)Delegate.Combine(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnShuttleHandler>(ref _OnShuttleChange, temp, comparand); } while (handler != comparand); }
            remove { OnShuttleHandler handler = _OnShuttleChange; OnShuttleHandler comparand; do { comparand = handler; OnShuttleHandler temp = (OnShuttleHandler)Delegate.Remove(comparand, value); handler = System.Threading.Interlocked.CompareExchange<OnShuttleHandler>(ref _OnShuttleChange, temp, comparand); } while (handler != comparand); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The handle is zeroed after unregistering, so a second Dispose passes IntPtr.Zero.
            // The MessageSnooper detaches itself when the window receives WM_DESTROY.
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = IntPtr.Zero;
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;
        
        /// <summary>
        /// Creates the 50 ms polling timer, about 20 ticks a second. The timer is owned by
        /// components, so Dispose frees it along with the container.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            timer1 = new System.Windows.Forms.Timer(components);
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 50;
            timer1.Tick += new System.EventHandler(timer1_Tick);
        }
        #endregion
    }
}
