/*
 * Drives USB HID button units through the PIEHid32Net library as a Windows Forms component: it
 * finds units, sends them command reports and turns their input reports into events. Enumerate
 * fills the static devices array and this instance's ConnectedDevices, whose PieHandle values
 * index into devices. Each command method applies the target filters, builds a zeroed report of
 * the unit's WriteLength and retries WriteData. A 50-millisecond timer drains each unit's reports
 * and raises ButtonChange and GenerateReportData by comparing every report with the previous one
 * held in lastdata. Arrivals come through window messages caught by MessageSnooper, and removals
 * through HandlePIEHidError.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using PIEHid32Net;


namespace XK_60_80
{
	[DefaultEvent("ButtonChange")]
	[ToolboxItem(true)]
	[ToolboxBitmap(typeof(Xk60_80_), "Resources.Xk60_80_.bmp")] 
	public partial class Xk60_80_ : Component, PIEErrorHandler
	{
		/// <summary>
		/// These are Win32 values passed to RegisterDeviceNotification.
		/// DEVICE_NOTIFY_ALL_INTERFACE_CLASSES makes the window hear arrivals for every device
		/// interface class, and the DBT_DEVTYP_DEVICEINTERFACE value is both written into dbi and
		/// compared with the type field of each arriving broadcast. Because
		/// DEVICE_NOTIFY_WINDOW_HANDLE is zero, passing DEVICE_NOTIFY_ALL_INTERFACE_CLASSES alone
		/// still marks the registered handle as a window handle.
		/// </summary>
		const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
		const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
		const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

		/// <summary>
		/// These are the window messages and WM_DEVICECHANGE wParam codes that
		/// MessageSnooper.WndProc switches on. Only an arrival leads to work there; the component
		/// learns of removals through HandlePIEHidError.
		/// </summary>
		private const int WM_DESTROY = 0x0002;
		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;


		/// <summary>
		/// Managed view of the arrival broadcast that lParam points to, read by
		/// Marshal.PtrToStructure in WndProc. The first three UInt32 fields match the broadcast
		/// header, so the device type sits at byte offset 4. That is why WndProc can read it with
		/// ReadInt32 before marshalling the whole struct. dbcc_name1 receives the device path as a
		/// fixed buffer of up to 260 characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public UInt32 dbcc_size;
			public UInt32 dbcc_devicetype;
			public UInt32 dbcc_reserved;
			public Guid dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string dbcc_name1;
		}
		/// <summary>
		/// Registration buffer handed to RegisterDeviceNotification. Pack = 1 and CharSet.Unicode
		/// fix its layout. Size is filled from Marshal.SizeOf just before each registration, so the
		/// call sees the marshalled size of this exact layout.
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
		/// Because this buffer is static, every instance shares it. parentControl_HandleCreated
		/// rewrites Size and DeviceType before each use, so no registration depends on values left
		/// by another instance.
		/// </summary>
		protected static DeviceBroadcastInterface dbi = new DeviceBroadcastInterface();
		/// <summary>
		/// These are user32 imports. SetLastError = true lets Marshal.GetLastWin32Error report why
		/// either call failed. The IntPtr returned by registration is stored in
		/// deviceNotificationHandle, and that handle is what UnregisterDeviceNotification takes
		/// back, both when the parent handle is created again and in Dispose.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		protected static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, UInt32 nFlags);
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		protected static extern bool UnregisterDeviceNotification(IntPtr hHandle);
		/// <summary>
		/// Holds the handle of this instance's registration, released when it registers again
		/// or is disposed.
		/// </summary>
		protected IntPtr deviceNotificationHandle;


		/// <summary>
		/// Holds the result of the latest PIEDevice.EnumeratePIE call. The field is static, so all
		/// instances share it, and any instance's Enumerate replaces it for the rest. A PieHandle
		/// stored anywhere is an index into this array and means something only until the next
		/// enumeration.
		/// </summary>
		protected static PIEDevice[] devices;
		/// <summary>
		/// Lists the units this instance accepted in its last Enumerate, in the order they were
		/// found. It is null when nothing was accepted. HandlePIEHidError shrinks it when a unit
		/// goes away, so a ConnectedDeviceIndex passed to the command methods can name a different
		/// unit after an unplug or a re-enumeration.
		/// </summary>
		public VALID_DEVICES[] ConnectedDevices;

		/// <summary>
		/// Describes the last unit removed. HandlePIEHidError fills it and timer1_Tick reads it to
		/// build the DeviceUnplug arguments. Being static, it is shared by all instances, and the
		/// constructor resets its fields to -1.
		/// </summary>
		protected static VALID_DEVICES removeddevice;
		/// <summary>
		/// Holds the PID of the unit whose arrival MessageSnooper is waiting on. Enumerate sets
		/// EnumerationSuccess once it sees an interface with this PID, and the retry loop in
		/// WndProc stops at that point.
		/// </summary>
		protected static int expectedPID = -1;
		/// <summary>
		/// HandlePIEHidError sets this flag. The next timer tick raises DeviceUnplug and clears it,
		/// so a removal is reported from the UI timer and not from inside the error callback. If a
		/// second removal comes before that tick, it overwrites removeddevice, and only one event
		/// is raised, carrying the later unit's details.
		/// </summary>
		protected static bool disconnecteddevice = false;
		/// <summary>
		/// These are handshake flags between WndProc and Enumerate. EnumerationSuccess tells the
		/// retry loop that the expected PID showed up. IsPluginEnum makes Enumerate raise
		/// DevicePlug even on a first pass, when nothing was connected before. Enumerate clears
		/// IsPluginEnum only when it reaches its plug-event step.
		/// </summary>
		protected static bool EnumerationSuccess;
		protected static bool IsPluginEnum;


		/// <summary>
		/// This is the per-unit record kept in ConnectedDevices. As a struct it is copied on
		/// assignment, but lastdata is an array reference, so copies share one buffer. An
		/// assignment through an array element, such as ConnectedDevices[i].Pid = x, changes the
		/// stored entry in place, and the methods here rely on that throughout.
		/// </summary>
		public struct VALID_DEVICES
		{
			public int PieHandle;
			public int UnitID;
			/// <summary>
			/// Holds the previous input report of this unit. It is ReadLength bytes long and zeroed
			/// at enumeration, so the first report after Enumerate is compared with an all-clear
			/// state, and any button already down shows up as a fresh press.
			/// </summary>
			public byte[] lastdata;
			public int ReadLength;
			public int WriteLength;
			public int OEMVersion;
			public string ProductString;
			private int _Pid;
			/// <summary>
			/// Setting Pid also derives the three interface flags. Worked through: 1089 and 1121
			/// (0x441 and 0x461) give keyboard and mouse, and 1091 and 1123 (0x443 and 0x463) give
			/// keyboard and joystick. Any other value, including the -1 used for cleared entries,
			/// turns all three off.
			/// </summary>
			public int Pid
			{
				set
				{
					_Pid = value;
					switch (value)
					{
						case 1089:
							KeyboardInterface = true;
							break;
						case 1091:
							KeyboardInterface = true;
							break;
						case 1121:
							KeyboardInterface = true;
							break;
						case 1123:
							KeyboardInterface = true;
							break;
						default:
							KeyboardInterface = false;
							break;
					}
					switch (value)
					{
						case 1089:
							MouseInterface = true;
							break;
						case 1121:
							MouseInterface = true;
							break;
						default:
							MouseInterface = false;
							break;
					}
					switch (value)
					{
						case 1091:
							JoystickInterface = true;
							break;
						case 1123:
							JoystickInterface = true;
							break;
						default:
							JoystickInterface = false;
							break;
					}
				}
				get
				{
					return _Pid;
				}
			}
			/// <summary>
			/// These flags are read-only outside the struct and change only through the Pid setter,
			/// so they always match the PID last assigned.
			/// </summary>
			public bool KeyboardInterface { get; private set; }
			public bool MouseInterface { get; private set; }
			public bool JoystickInterface { get; private set; }
			/// <summary>
			/// FirmwareVersion is byte 11 of the reply to the 0xD6 request that Enumerate sends,
			/// and SetOEMVersionID acts only when it is above 5. IsDeviceLock comes from the high
			/// nibble of the last byte of that same reply.
			/// </summary>
			public int FirmwareVersion;
			public bool IsDeviceLock;
		}
		private int _TargetProductID = -1;
		[Description("PID that this instance of the component will work with. -1 supports all valid PIDs. Change setting to limit this instance of the component to a specific valid PID.")]
		[DefaultValue(-1)]
		[DisplayName("TargetProductID")]
		public int TargetProductID
		{
			get { return _TargetProductID; }
			// Only -1 and the four PIDs 0x441, 0x443, 0x461 and 0x463 are stored. Any other value,
			// such as 0x442 or -7, is stored as -1, meaning all supported PIDs.
			set
			{
				if (value < -1)
				{
					_TargetProductID = -1;
				}
				if (value == -1 || value == 0x441 || value == 0x443 || value == 0x461 || value == 0x463)
				{
					_TargetProductID = value;
				}
				else
				{
					_TargetProductID = -1;
				}
				// Every assignment runs Enumerate again, which closes and reopens the units.
				// Setting several target properties in a row therefore enumerates once per
				// assignment.
				Enumerate();
			}
		}
		private int _TargetUnitID = -1;
		[DefaultValue(-1)]
		[DisplayName("TargetUnitID")]
		[Description("UID that this instance of the component will work with. -1 supports all UIDs. Change setting (0-255) to limit this instance of the component to a specific valid PID.")]
		public int TargetUnitID
		{
			get { return _TargetUnitID; }
			set
			{
				// The value is clamped to -1..255, so -5 is stored as -1 and 300 as 255. Enumerate
				// applies this filter to the UID each unit reports, and every command method
				// applies it again to the UID recorded in ConnectedDevices.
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
		private int _TargetOEMVersionID = -1;
		[DisplayName("TargetOEMVersionID")]
		[Description("OEM Version ID that this instance of the component will work with. -1 supports all valid IDs. Change setting to limit this instance of the component to a specific valid OEM Version ID (0-32767).")]
		[DefaultValue(-1)]
		public int TargetOEMVersionID
		{
			get { return _TargetOEMVersionID; }
			set
			{
				// The value is clamped to -1..65535, so 70000 becomes 65535. Enumerate compares it
				// with PIEDevice.Version as the library returns it. The command methods compare it
				// with OEMVersion, which Enumerate has already shifted into 0..65535.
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
		/// <summary>
		/// Only the constructor reads this. The field starts true and the constructor runs before
		/// any property assignment on the new instance, so the constructor's check always finds it
		/// true.
		/// </summary>
		private bool _AutoEnumerate = true;
		[Description("When set to True, the component will attempt to enumerate devices automatically. When set to False, the Enumerate() method will need to be called explicitly.")]
		[DisplayName("AutoEnumerate")]
		[DefaultValue(true)]
		public bool AutoEnumerate
		{
			get { return _AutoEnumerate; }
			set { _AutoEnumerate = value; }
		}
		[Description("User-defined data as specified with the object.")]
		[TypeConverter(typeof(StringConverter))]
		[Category("Data")]
		[DefaultValue("")]
		[DisplayName("Tag")]
		[Bindable(true)]
		public object Tag
		{
			get;
			set;
		}
		private bool _Enabled = true;
		[Category("Behavior")]
		[Description("Set to False to temporarily disable the component.")]
		[DefaultValue(true)]
		public bool Enabled
		{
			get { return _Enabled; }
			// Stopping the timer stops polling, and with it all ButtonChange, GenerateReportData
			// and DeviceUnplug events. DevicePlug, which comes from window messages through
			// Enumerate, is not affected, and the command methods still send reports.
			set { _Enabled = value; timer1.Enabled = value; }
		}

		/// <summary>
		/// Instantiate a new instance of the component.
		/// </summary>
		public Xk60_80_()
		{
			// InitializeComponent creates the 50-millisecond polling timer and starts it before
			// the first enumeration, so a tick can follow as soon as the message loop runs.
			InitializeComponent();
			this.timer1.Enabled = true;
			if (AutoEnumerate)
			{
				Enumerate();
			}
			// Because removeddevice is static, constructing another instance resets the record of
			// the last removed unit for all instances. Assigning Pid -1 also clears the three
			// interface flags through the setter.
			removeddevice.PieHandle = -1;
			removeddevice.Pid = -1;
			removeddevice.UnitID = -1;
			removeddevice.OEMVersion = -1;

		}


		/// <summary>
		/// The library calls this method, registered per unit with SetErrorCallback in Enumerate.
		/// Only error 307 is handled. The unit that raised it is found by reference in devices, its
		/// entry in ConnectedDevices is found by matching PieHandle, and that entry is removed. The
		/// DeviceUnplug event itself waits for timer1_Tick through disconnecteddevice.
		/// </summary>
		public void HandlePIEHidError(PIEDevice sourceDevice, int error)
		{
			if (error == 307)
			{
				// Pid and OEMVersion are copied from the source device before any lookup, so they
				// are written even when the unit is not found here and the method returns early.
				// This OEMVersion is the raw library Version, without the 0x10000 shift that
				// Enumerate applies.
				removeddevice.Pid = sourceDevice.Pid;
				removeddevice.OEMVersion = sourceDevice.Version;
				if (ConnectedDevices != null && ConnectedDevices.Count() > 0)
				{
					// The index of sourceDevice in the static devices array is its PieHandle. The
					// search uses reference equality, so a PIEDevice from an older enumeration
					// matches nothing and the method returns.
					int devHandle = -1;
					for (int i = 0; i < devices.Count(); i++)
					{
						if (devices[i] == sourceDevice)
						{
							devHandle = i;
							break;
						}
					}
					int removed = -1;
					if (devHandle != -1)
					{
						for (int i = 0; i < ConnectedDevices.Count(); i++)
						{
							if (devHandle == ConnectedDevices[i].PieHandle)
							{
								removed = i;
								break;
							}
						}
					}
					else { return; }
					// The found entry is set to -1 before compaction so the filter below drops it.
					// Any other entry already holding -1 is dropped at the same time.
					if (removed != -1)
					{
						removeddevice.UnitID = ConnectedDevices[removed].UnitID;
						removeddevice.PieHandle = devHandle;

						ConnectedDevices[removed].PieHandle = -1;
						ConnectedDevices[removed].Pid = -1;
						ConnectedDevices[removed].UnitID = -1;
						ConnectedDevices[removed].OEMVersion = -1;
					}
					else { return; }
					// This compacts ConnectedDevices while keeping order. With three entries and
					// the middle one removed, entries 0 and 2 become 0 and 1, so any index a
					// caller holds past the removed slot now points one entry further along.
					List<VALID_DEVICES> temp = new List<VALID_DEVICES>();
					for (int i = 0; i < ConnectedDevices.Count(); i++)
					{
						if (ConnectedDevices[i].PieHandle != -1)
						{
							temp.Add(ConnectedDevices[i]);
						}
					}
					Array.Resize(ref ConnectedDevices, temp.Count());
					for (int i = 0; i < temp.Count(); i++)
					{
						ConnectedDevices[i] = temp[i];
					}
					// timer1_Tick raises DeviceUnplug later on the UI thread, through the Windows
					// Forms timer, and not inside this callback.
					disconnecteddevice = true;
				}
			}
		}

		/// <summary>
		/// Manually invokes the logic to search for connected devices and enumerate them.
		/// </summary>
		public void Enumerate()
		{
			// Rebuilds this instance's view of attached units. It saves the current
			// ConnectedDevices and closes their interfaces, then enumerates every interface.
			// Interfaces that pass the usage page, PID and OEM filters are opened and asked for
			// UID, firmware byte and lock state. After the UID filter, a new ConnectedDevices is
			// built. DevicePlug is raised for entries not present before, except on a first pass
			// not started by a plug-in message.
			List<int> devs = new List<int>();
			VALID_DEVICES[] prevconnected = null;
			bool firstpass = false;
			// The saved copy keeps each entry's PID, UID, OEM version and handle, so the
			// plug-event step can tell new units from old ones. An entry already marked -1 stays
			// -1 and can match no live unit.
			if (ConnectedDevices != null && ConnectedDevices.Count() > 0)
			{
				prevconnected = new VALID_DEVICES[ConnectedDevices.Count()];
				Array.Resize(ref prevconnected, ConnectedDevices.Count());
				for (int i = 0; i < ConnectedDevices.Count(); i++)
				{
					if (ConnectedDevices[i].PieHandle != -1)
					{
						prevconnected[i].PieHandle = ConnectedDevices[i].PieHandle;
						prevconnected[i].Pid = ConnectedDevices[i].Pid;
						prevconnected[i].UnitID = ConnectedDevices[i].UnitID;
						prevconnected[i].OEMVersion = ConnectedDevices[i].OEMVersion;
						// Interfaces are closed before EnumeratePIE so SetupInterface below can
						// open the units again. The stored handle is still valid here because
						// devices has not been replaced yet.
						devices[prevconnected[i].PieHandle].CloseInterface();
					}
					else
					{
						prevconnected[i].PieHandle = -1;
						prevconnected[i].Pid = -1;
						prevconnected[i].UnitID = -1;
						prevconnected[i].OEMVersion = -1;
					}
				}
			}
			else //Must be connecting for the first time!
			{
				firstpass = true;
			}
			// Both arrays are cleared first. An early return, such as when no interface is found,
			// therefore leaves ConnectedDevices null, and the timer and the command methods then
			// do nothing.
			ConnectedDevices = null;
			devices = null;
			devices = PIEDevice.EnumeratePIE();
			if (devices.Length == 0)
			{
				return;
			}
			for (int i = 0; i < devices.Length; i++) //Check for provided PID
			{
				// Only interfaces with HID usage page 12 and a non-zero output report length are
				// considered. One unit can expose several interfaces, and any that fail this test
				// are skipped.
				if (devices[i].HidUsagePage == 12 && devices[i].WriteLength > 0) //Found one with the right UsagePage
				{
					if (_TargetProductID == -1 || _TargetProductID == devices[i].Pid)
					{
						// The arrival loop in WndProc is satisfied as soon as an interface with
						// the expected PID passes the usage page and PID tests. This holds even if
						// the OEM or UID filter rejects that interface later.
						if (expectedPID == devices[i].Pid)
						{
							EnumerationSuccess = true;
						}
						if (_TargetOEMVersionID == -1 || _TargetOEMVersionID == devices[i].Version)
						{
							// 0x442 and 0x462 are skipped explicitly, as is any PID not listed.
							// The four accepted PIDs are opened with SetupInterface, and the
							// library's duplicate-report suppression is switched off for them.
							switch (devices[i].Pid)
							{
								case 0x442:
									break;
								case 0x462:
									break;
								case 0x441:
									devs.Add(i);
									devices[i].SetupInterface();
									devices[i].suppressDuplicateReports = false;
									break;
								case 0x443:
									devs.Add(i);
									devices[i].SetupInterface();
									devices[i].suppressDuplicateReports = false;
									break;
								case 0x461:
									devs.Add(i);
									devices[i].SetupInterface();
									devices[i].suppressDuplicateReports = false;
									break;
								case 0x463:
									devs.Add(i);
									devices[i].SetupInterface();
									devices[i].suppressDuplicateReports = false;
									break;
								default:
									break;
							}
						}
					}
				}
			}
			List<int> tempdevicelist = new List<int>();
			List<int> tempUIDlist = new List<int>();
			List<int> tempOEMlist = new List<int>();
			List<bool> templocklist = new List<bool>();
			if (devs.Count > 0)
			{
				for (int i = 0; i < devs.Count(); i++)
				{
					int UID = -1;
					int OEM = -1;
					bool islocked = false;
					int target = devs[i];
					// The query report is WriteLength bytes long, with everything zero except the
					// command byte. The loop below retries WriteData for as long as it reports
					// PIEDEVICE_NOT_CONNECTED, with no limit on attempts.
					byte[] reportdata = new byte[devices[target].WriteLength];
					for (int n = 0; n < devices[target].WriteLength; n++)
					{
						reportdata[n] = 0;
					}
					reportdata[0] = 0x00; //Report ID
					reportdata[1] = 0xD6; //Command Byte
					int wait = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
					while (wait == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
					{
						wait = devices[target].WriteData(reportdata); //Request UID, OEM, Etc
					}

					byte[] reportdataretrieval = null;
					int count = 0;
					reportdataretrieval = new byte[80];
					reportdataretrieval[1] = 0x00;
					int success = devices[target].BlockingReadData(ref reportdataretrieval, 100);
					// Reading continues while reports arrive that are not the 0xD6 reply (byte 2
					// differs) or while the interface is claimed. Each stray report adds 1 to
					// count and each claimed result adds 100, so reading stops once their total
					// exceeds 1000, for example after 1001 stray reports or 11 claimed results.
					// Any other error code ends the loop at once.
					while ((success == 0 && reportdataretrieval[2] != 0xD6) || success == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
					{
						if (success == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
						{
							count += 99;
						}
						count++;
						if (count > 1000)
						{
							break;
						}
						success = devices[target].BlockingReadData(ref reportdataretrieval, 100);
					}

					// The UID comes from byte 1 and the firmware byte from byte 11 of whatever the
					// buffer holds when the loop ends.
					UID = reportdataretrieval[1];
					OEM = reportdataretrieval[11];

					// Lock state comes from the high nibble of the last byte of the report, at
					// ReadLength - 1. A last byte of 0xF3 gives locked and 0x05 gives unlocked. A
					// value such as 0x35 matches neither test and keeps the default, unlocked.
					if ((reportdataretrieval[devices[target].ReadLength - 1] & 0xF0) == 0xF0)
					{
						islocked = true;
					}
					else if ((reportdataretrieval[devices[target].ReadLength - 1] & 0xF0) == 0x00)
					{
						islocked = false;
					}

					// A unit that fails the UID filter is closed again at once, so only units this
					// instance will serve stay open. With -1, every unit queried is kept.
					if (_TargetUnitID == -1 || _TargetUnitID == UID)
					{
						tempdevicelist.Add(devs[i]);
						tempUIDlist.Add(UID);
						tempOEMlist.Add(OEM);
						templocklist.Add(islocked);
					}
					else
					{
						devices[target].CloseInterface();
					}

				}
			}
			if (tempdevicelist.Count() > 0)
			{
				// The four temporary lists share one index, so entry i takes its handle, UID,
				// firmware byte and lock flag from position i of each list.
				ConnectedDevices = new VALID_DEVICES[tempdevicelist.Count()];
				for (int i = 0; i < tempdevicelist.Count(); i++)
				{
					ConnectedDevices[i].PieHandle = tempdevicelist[i];
					ConnectedDevices[i].Pid = devices[tempdevicelist[i]].Pid;
					int tempversion = devices[tempdevicelist[i]].Version;
					// A negative Version is shifted into the unsigned 16-bit range: -1 becomes
					// 0x10000 - 1 = 65535 and -32768 becomes 32768, while 300 stays 300.
					if (tempversion < 0)
					{
						tempversion = 0x10000 + tempversion;
					}
					ConnectedDevices[i].OEMVersion = tempversion;
					ConnectedDevices[i].ReadLength = devices[tempdevicelist[i]].ReadLength;
					ConnectedDevices[i].WriteLength = devices[tempdevicelist[i]].WriteLength;
					ConnectedDevices[i].ProductString = devices[tempdevicelist[i]].ProductString;
					// lastdata is sized to ReadLength. timer1_Tick and GetSecurityKey also use
					// ReadLength as their copy length, so the buffer and the copies stay in step.
					ConnectedDevices[i].lastdata = new byte[ConnectedDevices[i].ReadLength];
					for (int x = 0; x < ConnectedDevices[i].ReadLength; x++)
					{
						ConnectedDevices[i].lastdata[x] = 0x00;
					}
					ConnectedDevices[i].UnitID = tempUIDlist[i];
					ConnectedDevices[i].FirmwareVersion = tempOEMlist[i];
					ConnectedDevices[i].IsDeviceLock = templocklist[i];

					// This registers the instance for library errors on each kept unit, which is
					// how HandlePIEHidError learns that a unit was removed.
					devices[ConnectedDevices[i].PieHandle].SetErrorCallback(this);
				}
				// Plug events are raised on every re-enumeration, but on a first pass only when
				// WndProc set IsPluginEnum. So the constructor's first enumeration raises none,
				// while a unit plugged into a system with nothing connected does raise one.
				if (!firstpass || IsPluginEnum)
				{
					IsPluginEnum = false;
					for (int i = 0; i < tempdevicelist.Count(); i++)
					{
						int pid = ConnectedDevices[i].Pid;
						int uid = ConnectedDevices[i].UnitID;
						int oem = ConnectedDevices[i].OEMVersion;
						int pie = ConnectedDevices[i].PieHandle;
						bool wasconnected = false;
						// prevconnected is null on a first pass, so every kept unit then counts as
						// newly plugged. Otherwise a unit counts as unchanged only when it lands
						// at the same index of the new devices array as it had in the old one.
						if (prevconnected != null)
						{
							for (int j = 0; j < prevconnected.Count(); j++)
							{
								// wasconnected becomes true when an entry matches an earlier one
								// on PID, UID, OEM version and handle, and only entries without
								// such a match raise DevicePlug. A unit whose UID changed between
								// enumerations therefore counts as plugged in.
								if (pid == prevconnected[j].Pid &&
									uid == prevconnected[j].UnitID &&
									oem == prevconnected[j].OEMVersion &&
									pie == prevconnected[j].PieHandle)
								{
									wasconnected = true;
									break;
								}
							}
						}
						if (!wasconnected)
						{
							XKeyPlugEventArgs e = new XKeyPlugEventArgs();
							e.PID = pid;
							e.UID = uid;
							e.OEMVersionID = oem;
							e.PIEHandle = pie;
							OnDevicePlug(e);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the UnitID of the X-keys device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="UID">The UnitID to set (0-255)</param>
		public void SetDeviceUID(int ConnectedDeviceIndex, int UID)
		{
			// UID is clamped into 0..255, so 300 becomes 255 and -4 becomes 0. It is sent as byte
			// 2 of a 0xBD report. When WriteData returns zero, the value is recorded in
			// ConnectedDevices, so filters and events see the new UID without re-enumerating.
			if (UID > 255)
			{
				UID = 255;
			}
			if (UID < 0)
			{
				UID = 0;
			}
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count())) 
				{ 
					return; 
				}
				// These three filter checks appear in every command method: an entry whose PID,
				// UID or OEM version differs from a target that is not -1 is ignored without
				// notice. Once this method changes the UID, a TargetUnitID set to the old UID
				// makes later commands to the same entry return early.
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				// -1 is the marker HandlePIEHidError gives a cleared entry, and such an entry has
				// no live device behind it.
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xBD;
				message[2] = (byte)UID;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				// WriteData is retried without limit while the library reports
				// PIEDEVICE_NOT_CONNECTED. Any other result, whether success or an error, ends the
				// loop.
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
				if (success == 0)
				{
					ConnectedDevices[ConnectedDeviceIndex].UnitID = UID;
				}
			}
		}

		/// <summary>
		/// Sets the OEMVersionID of the X-keys device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="OEMID">The OEMVersion ID to set (0-65535)</param>
		/// <param name="Reboot">Flag for reseting after OEMVersionID is set</param>
		public void SetOEMVersionID(int ConnectedDeviceIndex, int OEMID, bool Reboot)
		{
			// OEMID is clamped to 0..65535 and written low byte first. The method can then send
			// the same 0xEE report that RebootDevice sends. Nothing at all is sent when the
			// firmware byte read during enumeration is 5 or lower.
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
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				if (ConnectedDevices[ConnectedDeviceIndex].FirmwareVersion > 5)
				{
					byte[] message = new byte[devices[target].WriteLength];

					for (int i = 0; i < devices[target].WriteLength; i++)
					{
						message[i] = 0x00;
					}
					message[0] = 0x00;
					message[1] = 0xC3;
					// Low byte comes first: OEMID 0x1234 (4660) gives byte 2 = 0x34 and byte 3 =
					// 0x12.
					message[2] = (byte)(OEMID);
					message[3] = (byte)(OEMID >> 8);

					int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
					while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
					{
						success = devices[target].WriteData(message);
					}
					// The recorded OEMVersion changes only on a zero result. The reboot report is
					// sent whatever that result was.
					if (success == 0)
					{
						ConnectedDevices[ConnectedDeviceIndex].OEMVersion = OEMID;
					}
					// The same buffer is reused and only bytes 1 to 3 are rewritten. That is
					// enough, because the previous report set nothing beyond byte 3.
					if (Reboot)
					{
						message[0] = 0x00;
						message[1] = 0xEE;
						message[2] = 0x00;
						message[3] = 0x00;

						success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
						while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
						{
							success = devices[target].WriteData(message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the Red Light Emitting Diode (LED) Indicator on the X-keys device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="State">0 = off, 1 = on, 2 = blink</param>
		public void SetRedIndicator(int ConnectedDeviceIndex, int State)
		{
			// Sends 0xB3 with selector 0x07 in byte 2 and the state in byte 3. A State outside
			// 0..2 leaves byte 3 at zero, which is the same report as State 0.
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB3;
				message[2] = 0x07;
				if (State == 1)
				{
					message[3] = 0x01;
				}
				else if (State == 0)
				{
					message[3] = 0x00;
				}
				else if (State == 2)
				{
					message[3] = 0x02;
				}

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sets the Green Light Emitting Diode (LED) Indicator on the X-keys device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="State">0 = off, 1 = on, 2 = blink</param>
		public void SetGreenIndicator(int ConnectedDeviceIndex, int State)
		{
			// This sends the same report as SetRedIndicator, but with selector 0x06 in byte 2. A
			// State other than 0, 1 or 2 likewise leaves byte 3 at zero.
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB3;
				message[2] = 0x06;
				if (State == 1)
				{
					message[3] = 0x01;
				}
				else if (State == 0)
				{
					message[3] = 0x00;
				}
				else if (State == 2)
				{
					message[3] = 0x02;
				}

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sets the specified backlight to remain on, off, or flashing.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="ButtonID">The ID of the button on the device</param>
		/// <param name="Bank">Bank (0 or 1) that the button is located</param>
		/// <param name="State">0 = off, 1 = on, 2 = blink</param>
		public void SetBacklightLED(int ConnectedDeviceIndex, int ButtonID, int Bank, int State)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				// ButtonID comes in one-based and is made zero-based here, and bank 1 adds 80. So
				// ButtonID 5 sends 4 in bank 0 and 84 in bank 1. Any Bank other than 0 or 1 keeps
				// the bank-0 value.
				ButtonID -= 1;
				int blockID = ButtonID;
				switch (Bank)
				{
					case 0:
						blockID = ButtonID;
						break;
					case 1:
						blockID = (ButtonID + 80);
						break;
					default:
						break;
				}

				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				// The range test uses the zero-based ButtonID, so callers may pass 1..80. A State
				// outside 0..2 or a button outside that range sends nothing, and no error is
				// reported.
				if (State >= 0 && State <= 2 && ButtonID >= 0 && ButtonID <= 79)
				{
					message[1] = 0xB5;
					message[2] = (byte)blockID;
					message[3] = (byte)State;
					int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
					while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
					{
						success = devices[target].WriteData(message);
					}
				}
			}
		}

		/// <summary>
		/// Sets the backlight intensity of the device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="Bank1Intensity">Intensity ranging from 0 to 30 for Bank 1 - higher value is brighter backlights</param>
		/// <param name="Bank2Intensity">Intensity ranging from 0 to 30 for Bank 2 - higher value is brighter backlights</param>
		public void SetBacklightIntensity(int ConnectedDeviceIndex, int Bank1Intensity, int Bank2Intensity)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xBB;
				// Both intensities go out as bytes 2 and 3 without a range check. The byte cast
				// keeps only the low eight bits, so 300 is sent as 44.
				message[2] = (byte)Bank1Intensity;
				message[3] = (byte)Bank2Intensity;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sets the frequency at which all backlights flash at. Note: This method affects the Flash
		/// State. A flashing backlight with Flash State 1 is different from flashing backlight with Flash State 2
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="Frequency">State index to select frequency of flashing, 
		/// 0 = 4Hz (period of 256ms), 
		/// 1 = 3Hz (period of 340ms), 
		/// 2 = 2Hz (period of 512ms), 
		/// 3 = 1Hz (period of 1024ms).
		/// </param>
		public void SetFlashFrequency(int ConnectedDeviceIndex, int Frequency)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB4;
				// Frequency is cast to byte without a range check, so the method does not limit it
				// to the four documented indexes.
				message[2] = (byte)Frequency;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Saves the state of the backlights as each backlight is set
		/// to be powered up during the next power up sequence.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		public void SaveBacklightState(int ConnectedDeviceIndex)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				// Byte 2 is fixed at 0x01 for this request, and no reply is read.
				message[1] = 0xC7;
				message[2] = 0x01;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Instructs the selected X-keys device to generate a report containing the current state of all inputs
		/// (buttons, analog inputs, etc.) This method can be used to input data into a Keyboard or Joystick Object.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		public void GenerateReport(int ConnectedDeviceIndex)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				// This only requests a report. The reply comes back through ReadData and is
				// handled by timer1_Tick, which treats reports with byte 2 equal to 2 or 3 as
				// generated and raises GenerateReportData for them.
				message[1] = 0xB1;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sends a 32-bit Lock Key (LK) value to activate all locking mechanisms for this device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="K0">Integer between 1 and 254</param>
		/// <param name="K1">Integer between 1 and 254</param>
		/// <param name="K2">Integer between 1 and 254</param>
		/// <param name="K3">Integer between 1 and 254</param>
		public void SetSecurityKey(int ConnectedDeviceIndex, byte K0, byte K1, byte K2, byte K3)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				// Each K byte must lie in 1..254; a 0 or 255 in any of them shows a warning and
				// sends nothing. The message box is owned by a temporary TopMost form so it
				// appears above other windows, and that form is disposed afterwards.
				if (K0 < 1 || K0 > 254 || K1 < 1 || K1 > 254 || K2 < 1 || K2 > 254 || K3 < 1 || K3 > 254)
				{
					Form TopMostForm = new Form();
					TopMostForm.TopMost = true;
					TopMostForm.TopLevel = true;
					MessageBox.Show(TopMostForm, "The 4 entered K bytes must be between 1 and 254", "Out Of Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					TopMostForm.Dispose();
					return;
				}

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xC0;
				message[2] = K0;
				message[3] = K1;
				message[4] = K2;
				message[5] = K3;

				// Unlike most command methods, this loop retries while WriteData returns 404, and
				// any other result ends it.
				int success = 404;
				while (success == 404)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Reads locking mechanisms for the X-keys device matching the 32-bit Lock Key (LK) value.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="K0">Integer between 1 and 254</param>
		/// <param name="K1">Integer between 1 and 254</param>
		/// <param name="K2">Integer between 1 and 254</param>
		/// <param name="K3">Integer between 1 and 254</param>
		/// <returns>Boolean (true if all locking mechanisms exist on the X-keys device)</returns>
		public bool GetSecurityKey(int ConnectedDeviceIndex, byte K0, byte K1, byte K2, byte K3)
		{
			// This is a challenge-response check. Four random challenge bytes K4..K7 are sent with
			// 0xC1, and PIEDevice.DongleCheck2 derives the four bytes a unit holding key K0..K3
			// should answer with. The result is true only when bytes 3..6 of the 0xC1 reply all
			// match. Input reports that arrive while waiting are processed and raise the same
			// events the timer would.
			bool ret = false;
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() > 0)
				{
					if (!(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
					{
						return false;
					}
				}
				else
				{
					return false;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return false; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return false; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return false; }

				// RNGCryptoServiceProvider supplies the four challenge bytes and is disposed as
				// soon as they are filled.
				byte[] RndBytes = new byte[4];
				using (RNGCryptoServiceProvider RndGen = new RNGCryptoServiceProvider())
				{
					RndGen.GetBytes(RndBytes);
				}
				// Each challenge byte is 1 + r % 253, where r is a random byte from 0 to 255, so
				// it falls in 1..253. For example, r = 255 gives 1 + 2 = 3, while r = 0 and r =
				// 253 both give 1.
				int K4 = 1 + RndBytes[0] % 253;
				int K5 = 1 + RndBytes[1] % 253;
				int K6 = 1 + RndBytes[2] % 253;
				int K7 = 1 + RndBytes[3] % 253;
				int rK0High, rK0Low, rK1High, rK1Low;

				// The expected answer is computed locally from the caller's key and the challenge
				// before anything is sent.
				PIEDevice.DongleCheck2((int)K0, (int)K1, (int)K2, (int)K3, K4, K5, K6, K7, out rK0High, out rK0Low, out rK1High, out rK1Low);

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return false;
				}

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				// Only the challenge goes out, in bytes 2 to 5; the key bytes K0..K3 are never
				// placed in the report.
				message[1] = 0xC1;
				message[2] = (byte)K4;
				message[3] = (byte)K5;
				message[4] = (byte)K6;
				message[5] = (byte)K7;

				int success = 404;
				while (success == 404)
				{
					success = devices[target].WriteData(message);
				}

				byte[] reportdataretrieval = new byte[100];
				int count = 0;
				// Reading continues until a reply with 0xC1 in byte 2 arrives. A result of 304
				// adds 100 to count and any other successful non-matching read adds 1, so waiting
				// ends once the total passes 1000. Any other error ends it at once, and the method
				// then returns false.
				success = devices[target].BlockingReadData(ref reportdataretrieval, 100);
				while ((success == 0 && reportdataretrieval[2] != 0xC1) || success == 304)
				{
					if (success == 0)
					{
						// Byte 2 values 0 to 3 are input reports. They go through the same byte-2,
						// generated-data and per-button steps as in timer1_Tick, using
						// ConnectedDeviceIndex as the entry, and lastdata is updated afterwards.
						// Other reports that are not the 0xC1 reply are skipped.
						if (reportdataretrieval[2] == 0x00 || reportdataretrieval[2] == 0x01 || reportdataretrieval[2] == 0x02 || reportdataretrieval[2] == 0x03)
						{
							bool pressState = false;
							if (reportdataretrieval[2] == 0x02 || reportdataretrieval[2] == 0x03)
							{
								pressState = true;
							}
							int ind = ConnectedDeviceIndex;
							ConnectedDevices[ind].UnitID = reportdataretrieval[1];
							//Check status of data with last data
							long tempts = (0x01000000L * reportdataretrieval[13] + 0x00010000 * reportdataretrieval[14] + 0x00000100 * reportdataretrieval[15] + reportdataretrieval[16]);

							// A change in byte 2 with bit 1 clear raises ButtonChange with CID
							// 1081 and PressState taken from bit 0. So a lastdata byte 2 of 0x00
							// followed by 0x01 gives a press, and 0x01 followed by 0x00 gives a
							// release.
							if (reportdataretrieval[2] != ConnectedDevices[ind].lastdata[2])
							{
								byte temppress = (byte)(reportdataretrieval[2] & 0x02);
								if (temppress == 0x00)
								{
									bool tempbool = true;
									byte k = (byte)(reportdataretrieval[2] & 0x01);
									if (k == 0x00)
									{
										tempbool = false;
									}
									int tempPID = ConnectedDevices[ind].Pid;
									int tempOEM = ConnectedDevices[ind].OEMVersion;
									int tempUID = ConnectedDevices[ind].UnitID;
									int tempCID = 1081;
									bool AltState = false, CtrlState = false, ShiftState = false;
									if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
									{
										AltState = true;
									}
									if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
									{
										CtrlState = true;
									}
									if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
									{
										ShiftState = true;
									}
									XKeyEventArgs e = new XKeyEventArgs(AltState, CtrlState, ShiftState);
									e.PID = tempPID;
									e.OEMVersionID = tempOEM;
									e.UID = tempUID;
									e.CID = tempCID;
									e.PIEHandle = ConnectedDevices[ind].PieHandle;
									e.PressState = tempbool;
									e.GeneratedData = pressState;
									e.TimeStamp = tempts;
									e.ButtonStates = GetButtonStates(reportdataretrieval, ind);
									if (ButtonChange != null)
									{
										ButtonChange(e);
									}
								}
							}
							// pressState here means a generated report (byte 2 of 2 or 3). It
							// raises GenerateReportData with CID 0 and PressState false, as the
							// timer does.
							if (pressState)
							{
								bool AltState = false, CtrlState = false, ShiftState = false;
								if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
								{
									AltState = true;
								}
								if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
								{
									CtrlState = true;
								}
								if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
								{
									ShiftState = true;
								}
								XKeyEventArgs e = new XKeyEventArgs(AltState, CtrlState, ShiftState);
								e.PID = ConnectedDevices[ind].Pid;
								e.OEMVersionID = ConnectedDevices[ind].OEMVersion;
								e.UID = ConnectedDevices[ind].UnitID;
								e.CID = 0;
								e.PIEHandle = ConnectedDevices[ind].PieHandle;
								e.PressState = false;
								e.GeneratedData = pressState;
								e.TimeStamp = tempts;
								e.ButtonStates = GetButtonStates(reportdataretrieval, ind);
								if (GenerateReportData != null)
								{
									GenerateReportData(e);
								}
							}
							// Bytes 3 to 12 hold 80 button bits, eight per byte, with bit 0 first.
							// Bit i of byte 3 + j is button 8j + i. A bit that is set now but was
							// clear in lastdata raises a press, a bit that is clear now but was
							// set raises a release, and held or idle bits raise nothing.
							int numberOfDIbytes = 10;
							int buttonsperbyte = 8;
							for (int j = 0; j < numberOfDIbytes; j++)
							{
								for (int k = 0; k < buttonsperbyte; k++)
								{
									int exp = (int)(Math.Pow(2, k));
									int test = ((buttonsperbyte) * j) + k;
									byte temp1 = (byte)(reportdataretrieval[j + 3] & exp);
									byte temp2 = (byte)(ConnectedDevices[ind].lastdata[j + 3] & exp);
									int pressed = 0;//0 none, 1 on, 2 held, 3 off
									if (temp1 != 0 && temp2 == 0)
									{
										pressed = 1;
									}
									else if (temp1 != 0 && temp2 != 0)
									{
										pressed = 2;
									}
									else if (temp1 == 0 && temp2 != 0)
									{
										pressed = 3;
									}
									int tempPID = ConnectedDevices[ind].Pid;
									int tempOEM = ConnectedDevices[ind].OEMVersion;
									int tempUID = ConnectedDevices[ind].UnitID;
									int tempCID = 0;
									if (pressed == 1)
									{
										// The switch maps 0..79 to 1001..1080, so the CID is the
										// button number plus 1001. For example, byte 4 bit 2 is
										// button 10, which gives CID 1011.
										switch (test)
										{
											case 0:
												tempCID = 1001;
												break;
											case 1:
												tempCID = 1002;
												break;
											case 2:
												tempCID = 1003;
												break;
											case 3:
												tempCID = 1004;
												break;
											case 4:
												tempCID = 1005;
												break;
											case 5:
												tempCID = 1006;
												break;
											case 6:
												tempCID = 1007;
												break;
											case 7:
												tempCID = 1008;
												break;
											case 8:
												tempCID = 1009;
												break;
											case 9:
												tempCID = 1010;
												break;
											case 10:
												tempCID = 1011;
												break;
											case 11:
												tempCID = 1012;
												break;
											case 12:
												tempCID = 1013;
												break;
											case 13:
												tempCID = 1014;
												break;
											case 14:
												tempCID = 1015;
												break;
											case 15:
												tempCID = 1016;
												break;
											case 16:
												tempCID = 1017;
												break;
											case 17:
												tempCID = 1018;
												break;
											case 18:
												tempCID = 1019;
												break;
											case 19:
												tempCID = 1020;
												break;
											case 20:
												tempCID = 1021;
												break;
											case 21:
												tempCID = 1022;
												break;
											case 22:
												tempCID = 1023;
												break;
											case 23:
												tempCID = 1024;
												break;
											case 24:
												tempCID = 1025;
												break;
											case 25:
												tempCID = 1026;
												break;
											case 26:
												tempCID = 1027;
												break;
											case 27:
												tempCID = 1028;
												break;
											case 28:
												tempCID = 1029;
												break;
											case 29:
												tempCID = 1030;
												break;
											case 30:
												tempCID = 1031;
												break;
											case 31:
												tempCID = 1032;
												break;
											case 32:
												tempCID = 1033;
												break;
											case 33:
												tempCID = 1034;
												break;
											case 34:
												tempCID = 1035;
												break;
											case 35:
												tempCID = 1036;
												break;
											case 36:
												tempCID = 1037;
												break;
											case 37:
												tempCID = 1038;
												break;
											case 38:
												tempCID = 1039;
												break;
											case 39:
												tempCID = 1040;
												break;
											case 40:
												tempCID = 1041;
												break;
											case 41:
												tempCID = 1042;
												break;
											case 42:
												tempCID = 1043;
												break;
											case 43:
												tempCID = 1044;
												break;
											case 44:
												tempCID = 1045;
												break;
											case 45:
												tempCID = 1046;
												break;
											case 46:
												tempCID = 1047;
												break;
											case 47:
												tempCID = 1048;
												break;
											case 48:
												tempCID = 1049;
												break;
											case 49:
												tempCID = 1050;
												break;
											case 50:
												tempCID = 1051;
												break;
											case 51:
												tempCID = 1052;
												break;
											case 52:
												tempCID = 1053;
												break;
											case 53:
												tempCID = 1054;
												break;
											case 54:
												tempCID = 1055;
												break;
											case 55:
												tempCID = 1056;
												break;
											case 56:
												tempCID = 1057;
												break;
											case 57:
												tempCID = 1058;
												break;
											case 58:
												tempCID = 1059;
												break;
											case 59:
												tempCID = 1060;
												break;
											case 60:
												tempCID = 1061;
												break;
											case 61:
												tempCID = 1062;
												break;
											case 62:
												tempCID = 1063;
												break;
											case 63:
												tempCID = 1064;
												break;
											case 64:
												tempCID = 1065;
												break;
											case 65:
												tempCID = 1066;
												break;
											case 66:
												tempCID = 1067;
												break;
											case 67:
												tempCID = 1068;
												break;
											case 68:
												tempCID = 1069;
												break;
											case 69:
												tempCID = 1070;
												break;
											case 70:
												tempCID = 1071;
												break;
											case 71:
												tempCID = 1072;
												break;
											case 72:
												tempCID = 1073;
												break;
											case 73:
												tempCID = 1074;
												break;
											case 74:
												tempCID = 1075;
												break;
											case 75:
												tempCID = 1076;
												break;
											case 76:
												tempCID = 1077;
												break;
											case 77:
												tempCID = 1078;
												break;
											case 78:
												tempCID = 1079;
												break;
											case 79:
												tempCID = 1080;
												break;
										}
										bool AltState = false, CtrlState = false, ShiftState = false;
										if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
										{
											AltState = true;
										}
										if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
										{
											CtrlState = true;
										}
										if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
										{
											ShiftState = true;
										}
										XKeyEventArgs e = new XKeyEventArgs(AltState, CtrlState, ShiftState);
										e.PID = tempPID;
										e.OEMVersionID = tempOEM;
										e.UID = tempUID;
										e.CID = tempCID;
										e.PIEHandle = ConnectedDevices[ind].PieHandle;
										e.PressState = true;
										e.GeneratedData = pressState;
										e.TimeStamp = tempts;
										e.ButtonStates = GetButtonStates(reportdataretrieval, ind);
										if (ButtonChange != null)
										{
											ButtonChange(e);
										}
									}
									else if (pressed == 3)
									{
										switch (test)
										{
											case 0:
												tempCID = 1001;
												break;
											case 1:
												tempCID = 1002;
												break;
											case 2:
												tempCID = 1003;
												break;
											case 3:
												tempCID = 1004;
												break;
											case 4:
												tempCID = 1005;
												break;
											case 5:
												tempCID = 1006;
												break;
											case 6:
												tempCID = 1007;
												break;
											case 7:
												tempCID = 1008;
												break;
											case 8:
												tempCID = 1009;
												break;
											case 9:
												tempCID = 1010;
												break;
											case 10:
												tempCID = 1011;
												break;
											case 11:
												tempCID = 1012;
												break;
											case 12:
												tempCID = 1013;
												break;
											case 13:
												tempCID = 1014;
												break;
											case 14:
												tempCID = 1015;
												break;
											case 15:
												tempCID = 1016;
												break;
											case 16:
												tempCID = 1017;
												break;
											case 17:
												tempCID = 1018;
												break;
											case 18:
												tempCID = 1019;
												break;
											case 19:
												tempCID = 1020;
												break;
											case 20:
												tempCID = 1021;
												break;
											case 21:
												tempCID = 1022;
												break;
											case 22:
												tempCID = 1023;
												break;
											case 23:
												tempCID = 1024;
												break;
											case 24:
												tempCID = 1025;
												break;
											case 25:
												tempCID = 1026;
												break;
											case 26:
												tempCID = 1027;
												break;
											case 27:
												tempCID = 1028;
												break;
											case 28:
												tempCID = 1029;
												break;
											case 29:
												tempCID = 1030;
												break;
											case 30:
												tempCID = 1031;
												break;
											case 31:
												tempCID = 1032;
												break;
											case 32:
												tempCID = 1033;
												break;
											case 33:
												tempCID = 1034;
												break;
											case 34:
												tempCID = 1035;
												break;
											case 35:
												tempCID = 1036;
												break;
											case 36:
												tempCID = 1037;
												break;
											case 37:
												tempCID = 1038;
												break;
											case 38:
												tempCID = 1039;
												break;
											case 39:
												tempCID = 1040;
												break;
											case 40:
												tempCID = 1041;
												break;
											case 41:
												tempCID = 1042;
												break;
											case 42:
												tempCID = 1043;
												break;
											case 43:
												tempCID = 1044;
												break;
											case 44:
												tempCID = 1045;
												break;
											case 45:
												tempCID = 1046;
												break;
											case 46:
												tempCID = 1047;
												break;
											case 47:
												tempCID = 1048;
												break;
											case 48:
												tempCID = 1049;
												break;
											case 49:
												tempCID = 1050;
												break;
											case 50:
												tempCID = 1051;
												break;
											case 51:
												tempCID = 1052;
												break;
											case 52:
												tempCID = 1053;
												break;
											case 53:
												tempCID = 1054;
												break;
											case 54:
												tempCID = 1055;
												break;
											case 55:
												tempCID = 1056;
												break;
											case 56:
												tempCID = 1057;
												break;
											case 57:
												tempCID = 1058;
												break;
											case 58:
												tempCID = 1059;
												break;
											case 59:
												tempCID = 1060;
												break;
											case 60:
												tempCID = 1061;
												break;
											case 61:
												tempCID = 1062;
												break;
											case 62:
												tempCID = 1063;
												break;
											case 63:
												tempCID = 1064;
												break;
											case 64:
												tempCID = 1065;
												break;
											case 65:
												tempCID = 1066;
												break;
											case 66:
												tempCID = 1067;
												break;
											case 67:
												tempCID = 1068;
												break;
											case 68:
												tempCID = 1069;
												break;
											case 69:
												tempCID = 1070;
												break;
											case 70:
												tempCID = 1071;
												break;
											case 71:
												tempCID = 1072;
												break;
											case 72:
												tempCID = 1073;
												break;
											case 73:
												tempCID = 1074;
												break;
											case 74:
												tempCID = 1075;
												break;
											case 75:
												tempCID = 1076;
												break;
											case 76:
												tempCID = 1077;
												break;
											case 77:
												tempCID = 1078;
												break;
											case 78:
												tempCID = 1079;
												break;
											case 79:
												tempCID = 1080;
												break;
										}
										bool AltState = false, CtrlState = false, ShiftState = false;
										if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
										{
											AltState = true;
										}
										if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
										{
											CtrlState = true;
										}
										if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
										{
											ShiftState = true;
										}
										XKeyEventArgs e = new XKeyEventArgs(AltState, CtrlState, ShiftState);
										e.PID = tempPID;
										e.OEMVersionID = tempOEM;
										e.UID = tempUID;
										e.CID = tempCID;
										e.PIEHandle = ConnectedDevices[ind].PieHandle;
										e.PressState = false;
										e.GeneratedData = pressState;
										e.TimeStamp = tempts;
										e.ButtonStates = GetButtonStates(reportdataretrieval, ind);
										if (ButtonChange != null)
										{
											ButtonChange(e);
										}
									}
								}
							}
							// lastdata is updated only after all events for this report have been
							// raised, so each event's ButtonStates compares the new report with
							// the one before it.
							for (int i = 0; i < devices[target].ReadLength; i++)
							{
								ConnectedDevices[ind].lastdata[i] = reportdataretrieval[i];
							}
						}
					}
					// Counting works as in the enumeration loop: a result of 304 costs 100, and
					// every other pass costs 1.
					if (success == 304)
					{
						count += 99;
					}
					count++;
					if (count > 1000)
					{
						break;
					}
					success = devices[target].BlockingReadData(ref reportdataretrieval, 100);
				}

				// A true result needs a successful last read whose byte 2 is 0xC1 and whose bytes
				// 3, 4, 5 and 6 equal rK0High, rK0Low, rK1High and rK1Low in that order. Any
				// mismatch, or a wait that ran out, leaves the result false.
				if (success == 0) { if (reportdataretrieval[2] == 0xC1) 
				{
					bool check = false;
					if (rK0High != reportdataretrieval[3]){check = true;}
					if (rK0Low != reportdataretrieval[4]){check = true;}
					if (rK1High != reportdataretrieval[5]){check = true;}
					if (rK1Low != reportdataretrieval[6]){check = true;}
					if (!check)
					{
						ret = true;
					}
					else
					{
						ret = false;
					}
				} }
			}
			return ret;
		}

		/// <summary>
		/// Sets row(s) of backlights for the designated bank. Each bit corresponds
		/// to an entire row of backlights. (LSB = Row 1).
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="Bank">Bank (0 or 1) that the row(s) are located</param>
		/// <param name="Row1"></param>
		/// <param name="Row2"></param>
		/// <param name="Row3"></param>
		/// <param name="Row4"></param>
		/// <param name="Row5"></param>
		/// <param name="Row6"></param>
		/// <param name="Row7"></param>
		/// <param name="Row8"></param>
		public void SetRowsOfBacklights(int ConnectedDeviceIndex, int Bank, bool Row1, bool Row2, bool Row3, bool Row4, bool Row5, bool Row6, bool Row7, bool Row8)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				// The row flags are written into a string from Row8 down to Row1 and parsed as
				// binary, so Row1 lands in bit 0. With Row1 and Row3 set, the string is
				// "00000101", which is 5. Bank is cast to byte and placed in byte 2 without a
				// check.
				byte newRowBitWise = 0x00;
				string BitWise = "";
				if (Row8)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row7)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row6)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row5)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row4)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row3)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row2)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}
				if (Row1)
				{
					BitWise += "1";
				}
				else
				{
					BitWise += "0";
				}

				newRowBitWise = Convert.ToByte(BitWise, 2);

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB6;
				message[2] = (byte)Bank;
				message[3] = newRowBitWise;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Toggles backlights off and on. Backlights that were powered off will be
		/// powered on, and backlights that were powered on will be powered off.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		public void ToggleBacklights(int ConnectedDeviceIndex)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				// This is a 0xB8 report with no parameters. The component keeps no record of which
				// backlights are on, so after the toggle it cannot report the new state.
				message[1] = 0xB8;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sets (or clears) Blue (Bank 2) backlights on the X-Key XK-60/XK-80 device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="OnOff">Boolean Value for setting or clearing the backlights</param>
		public void SetAllBlue(int ConnectedDeviceIndex, bool OnOff)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				// This uses the 0xB6 row report of SetRowsOfBacklights with bank byte 0 and all
				// eight row bits either set (0xFF) or cleared (0x00). It is the same as calling
				// SetRowsOfBacklights for bank 0 with every row set to OnOff.
				byte transfer = 0x00;
				if (OnOff == true)
				{
					transfer = 0xFF;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB6;
				message[2] = 0x00;
				message[3] = transfer;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// Sets (or clears) Red (Bank 1) backlights on the X-Key XK-60/XK-80 device.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="OnOff">Boolean Value for setting or clearing the backlights</param>
		public void SetAllRed(int ConnectedDeviceIndex, bool OnOff)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				byte transfer = 0x00;
				if (OnOff == true)
				{
					transfer = 0xFF;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xB6;
				// Bank byte 1 selects the other bank; the rest is identical to SetAllBlue.
				message[2] = 0x01;
				message[3] = transfer;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// The SendKeystrokes method instructs the selected X-keys device to send a USBNinja Keyboard Compatible report to the computer. 
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="LeftCtrl">LeftCtrl State (Boolean)</param>
		/// <param name="LeftShift">LeftShift State (Boolean)</param>
		/// <param name="LeftAlt">LeftAlt State (Boolean)</param>
		/// <param name="LeftGUI">LeftGUI State (Boolean)</param>
		/// <param name="RightCtrl">RightCtrl State (Boolean)</param>
		/// <param name="RightShift">RightShift State (Boolean)</param>
		/// <param name="RightAlt">RightAlt State (Boolean)</param>
		/// <param name="RightGUI">RightGUI State (Boolean)</param>
		/// <param name="Hid1">Scancode Index 1</param>
		/// <param name="Hid2">Scancode Index 2</param>
		/// <param name="Hid3">Scancode Index 3</param>
		/// <param name="Hid4">Scancode Index 4</param>
		/// <param name="Hid5">Scancode Index 5</param>
		/// <param name="Hid6">Scancode Index 6</param>
		public void SendKeystrokes(int ConnectedDeviceIndex, bool LeftCtrl, bool LeftShift, bool LeftAlt, bool LeftGUI, bool RightCtrl, bool RightShift, bool RightAlt, bool RightGUI, byte Hid1, byte Hid2, byte Hid3, byte Hid4, byte Hid5, byte Hid6)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				// The modifier byte gets one bit per key: left keys in bits 0 to 3 and right keys
				// in bits 4 to 7. LeftCtrl with LeftShift gives 0x03, and RightAlt alone gives
				// 0x40. Byte 3 stays zero, and the six Hid codes fill bytes 4 to 9 as given.
				byte Modifier1 = 0x00;
				if (LeftCtrl) { Modifier1 |= 0x01; }
				if (LeftShift) { Modifier1 |= 0x02; }
				if (LeftAlt) { Modifier1 |= 0x04; }
				if (LeftGUI) { Modifier1 |= 0x08; }
				if (RightCtrl) { Modifier1 |= 0x10; }
				if (RightShift) { Modifier1 |= 0x20; }
				if (RightAlt) { Modifier1 |= 0x40; }
				if (RightGUI) { Modifier1 |= 0x80; }
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xC9;
				message[2] = Modifier1;
				message[3] = 0x00;
				message[4] = Hid1;
				message[5] = Hid2;
				message[6] = Hid3;
				message[7] = Hid4;
				message[8] = Hid5;
				message[9] = Hid6;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// The SendMouseKeystrokes method instructs the selected X-key device to send a USBNinja Mouse Compatible report to the computer.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="LeftButton">Left Mouse Button State (Boolean)</param>
		/// <param name="RightButton">Right Mouse Button State (Boolean)</param>
		/// <param name="CenterButton">Center Mouse Button State (Boolean)</param>
		/// <param name="XButton1">XButton1 State (Boolean)</param>
		/// <param name="XButton2">XButton2 State (Boolean)</param>
		/// <param name="MouseX">X axis travel of the mouse (-127 to 127)</param>
		/// <param name="MouseY">Y axis travel of the mouse (-127 to 127)</param>
		/// <param name="WheelY">Mouse Y axis travel of the mouse (-127 to 127)</param>
		public void SendMouse(int ConnectedDeviceIndex, bool LeftButton, bool RightButton, bool CenterButton, bool XButton1, bool XButton2, byte MouseX, byte MouseY, byte WheelY)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}

				byte MouseButtons = 0x00;			//B0 = Left, B1 = Right, B2 = Center, B3 = XButton1, B4 = XButton2
				if (LeftButton) { MouseButtons |= 0x01; }
				if (RightButton) { MouseButtons |= 0x02; }
				if (CenterButton) { MouseButtons |= 0x04; }
				if (XButton1) { MouseButtons |= 0x08; }
				if (XButton2) { MouseButtons |= 0x10; }
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xCB;
				message[2] = MouseButtons;
				// A signed travel value is passed as its two's-complement byte, so a move of -1 is
				// 0xFF and -127 is 0x81. Byte 5 stays zero and the wheel goes in byte 6.
				message[3] = MouseX;
				message[4] = MouseY;
				message[5] = 0x00;
				message[6] = WheelY;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// The SendJoystick method instructs the selected X-Key device to send a USBNinja Joystick Compatible report to the computer.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="JoystickX">Joystick X travel from 127 (full left) to 0 (full right). </param>
		/// <param name="JoystickY">Joystick Y travel from 127 (up) to -127 (down)</param>
		/// <param name="JoystickZrot">Joystick Twist travel from 127 (clockwise) to -127 (counter-clockwise).</param>
		/// <param name="JoystickZ">Joystick Throttle travel from 127 (throttle "off") to -127 (throttle "on")</param>
		/// <param name="Slider">Generic Slider travel from 127 (up) to -127 (down)</param>
		/// <param name="Hat"></param>
		/// <param name="GameButtons">
		/// GameButtons[0] = B0, GameButtons[1] = B1 ... GameButtons[8] = B8
		/// GameButtons[9] = B9, GameButtons[10] = B10 ... GameButtons[18] = B18
		/// GameButtons[19] = B19, GameButtons[20] = B20 ... GameButtons[28] = B28
		/// GameButtons[29] = B29, GameButtons[30] = B30, GameButtons[31] = B31
		/// </param>
		public void SendJoystick(int ConnectedDeviceIndex, byte JoystickX, byte JoystickY, byte JoystickZrot, byte JoystickZ, byte Slider, byte Hat, bool[] GameButtons)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				// GameButtons needs at least 32 elements; a shorter or null array throws before
				// anything is sent. Elements 0-7, 8-15, 16-23 and 24-31 are packed into bytes 7,
				// 8, 9 and 10, with the lowest index in bit 0. For example, elements 0 and 9 set
				// give 0x01 in byte 7 and 0x02 in byte 8.
				byte JoystickButton01 = 0x00;
				byte JoystickButton10 = 0x00;
				byte JoystickButton21 = 0x00;
				byte JoystickButton29 = 0x00;

				// ++++++++++++ Joystick Button Work AREA ++++++++++++++

				if (GameButtons[0])  JoystickButton01 += 0x01;
				if (GameButtons[1])  JoystickButton01 += 0x02;
				if (GameButtons[2])  JoystickButton01 += 0x04;
				if (GameButtons[3])  JoystickButton01 += 0x08;
				if (GameButtons[4])  JoystickButton01 += 0x10;
				if (GameButtons[5])  JoystickButton01 += 0x20;
				if (GameButtons[6])  JoystickButton01 += 0x40;
				if (GameButtons[7])  JoystickButton01 += 0x80;

				if (GameButtons[8])  JoystickButton10 += 0x01;
				if (GameButtons[9])  JoystickButton10 += 0x02;
				if (GameButtons[10]) JoystickButton10 += 0x04;
				if (GameButtons[11]) JoystickButton10 += 0x08;
				if (GameButtons[12]) JoystickButton10 += 0x10;
				if (GameButtons[13]) JoystickButton10 += 0x20;
				if (GameButtons[14]) JoystickButton10 += 0x40;
				if (GameButtons[15]) JoystickButton10 += 0x80;

				if (GameButtons[16]) JoystickButton21 += 0x01;
				if (GameButtons[17]) JoystickButton21 += 0x02;
				if (GameButtons[18]) JoystickButton21 += 0x04;
				if (GameButtons[19]) JoystickButton21 += 0x08;
				if (GameButtons[20]) JoystickButton21 += 0x10;
				if (GameButtons[21]) JoystickButton21 += 0x20;
				if (GameButtons[22]) JoystickButton21 += 0x40;
				if (GameButtons[23]) JoystickButton21 += 0x80;

				if (GameButtons[24]) JoystickButton29 += 0x01;
				if (GameButtons[25]) JoystickButton29 += 0x02;
				if (GameButtons[26]) JoystickButton29 += 0x04;
				if (GameButtons[27]) JoystickButton29 += 0x08;
				if (GameButtons[28]) JoystickButton29 += 0x10;
				if (GameButtons[29]) JoystickButton29 += 0x20;
				if (GameButtons[30]) JoystickButton29 += 0x40;
				if (GameButtons[31]) JoystickButton29 += 0x80;

				// +++++++++++  EndOf Button Work AREA ++++++++++++++

				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xCA;
				// X is mapped as 255 - (X ^ 0x7F): 127 gives 255, 0 gives 128, 255 gives 127 and
				// 128 gives 0. Because X ^ 0x7F never exceeds 255, the subtraction is never
				// positive, and Math.Abs just negates it.
				message[2] = (byte)(Math.Abs((JoystickX ^ 0x7F) - 0xff));
				// The other axes are XOR-ed with 0x7F, which flips the low seven bits. So 127
				// becomes 0, 0 becomes 127, and -127 passed as 0x81 becomes 0xFE.
				message[3] = (byte)(JoystickY ^ 0x7F);
				message[4] = (byte)(JoystickZrot ^ 0x7F);
				message[5] = (byte)(JoystickZ ^ 0x7F);
				message[6] = (byte)(Slider ^ 0x7F);
				message[7] = JoystickButton01;
				message[8] = JoystickButton10;
				message[9] = JoystickButton21;
				message[10] = JoystickButton29;
				message[11] = 0x00;
				message[12] = Hat;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// The RebootDevice method instructs the selected X-Key device to soft reboot.
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		public void RebootDevice(int ConnectedDeviceIndex)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }

				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				// This is the same 0xEE report SetOEMVersionID sends when Reboot is true. The
				// entry stays in ConnectedDevices until HandlePIEHidError removes it or Enumerate
				// runs again.
				message[1] = 0xEE;
				message[2] = 0x00;
				message[3] = 0x00;

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}

		/// <summary>
		/// This function is a place holder for future FWv6 support
		/// </summary>
		/// <param name="ConnectedDeviceIndex">The index of the connected device as recorded in the ConnectedDevices array</param>
		/// <param name="desiredPID">Desired PID to act as after device reboot</param>
		public void ChangePID(int ConnectedDeviceIndex, int desiredPID)
		{
			if (ConnectedDevices != null)
			{
				if (ConnectedDevices.Count() <= 0 || !(ConnectedDeviceIndex > -1 && ConnectedDeviceIndex < ConnectedDevices.Count()))
				{
					return;
				}
				if (TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid && TargetProductID != -1) { return; }
				if (TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID && TargetUnitID != -1) { return; }
				if (TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion && TargetOEMVersionID != -1) { return; }
				int target = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
				if (target == -1)
				{
					return;
				}
				//If not acceptable PID
				switch (desiredPID)
				{
					case 0x441:
						break;
					case 0x443:
						break;
					case 0x461:
						break;
					case 0x463:
						break;
					default:
						return;
				}
				byte[] message = new byte[devices[target].WriteLength];

				for (int i = 0; i < devices[target].WriteLength; i++)
				{
					message[i] = 0x00;
				}
				message[0] = 0x00;
				message[1] = 0xCC; //Change PID On Device
				// Only the four PIDs in the switch above get this far; any other desiredPID
				// returns before a report is built. Byte 2 pairs them: 0x441 and 0x461 both send
				// 0x00, and 0x443 and 0x463 both send 0x02.
				if (desiredPID == 0x441) { message[2] = 0x00; }
				if (desiredPID == 0x461) { message[2] = 0x00; }
				if (desiredPID == 0x443) { message[2] = 0x02; }
				if (desiredPID == 0x463) { message[2] = 0x02; }

				int success = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
				while (success == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
				{
					success = devices[target].WriteData(message);
				}
			}
		}


		/// <summary>
		/// Returns 81 entries. Entries 0 to 79 give each button's change against lastdata of entry
		/// k: 0 idle, 1 newly pressed, 2 held, 3 newly released. Entry 80 is bit 0 of byte 2 of
		/// data. It must be called before lastdata is overwritten with data; otherwise every
		/// pressed button reads as held and every released one as idle.
		/// </summary>
		private int[] GetButtonStates(byte[] data, int k)
		{
			int[] ButtonStates = new int[(80 + 1)];
			int numberOfDIbytes = 10;
			int buttonsperbyte = 8;
			for (int j = 0; j < numberOfDIbytes; j++)
			{
				for (int i = 0; i < buttonsperbyte; i++)
				{
					int exp = (int)(Math.Pow(2, i));
					// The button number test = 8j + i matches the event loops' CID numbering minus
					// 1001. Byte 3 bit 0 is entry 0, and byte 12 bit 7 is entry 79.
					int test = ((buttonsperbyte) * j) + i;
					byte temp1 = (byte)(data[j + 3] & exp);
					byte temp2 = (byte)(ConnectedDevices[k].lastdata[j + 3] & exp);
					int pressed = 0;//0 none, 1 on, 2 held, 3 off
					if (temp1 != 0 && temp2 == 0)
					{
						pressed = 1;
					}
					else if (temp1 != 0 && temp2 != 0)
					{
						pressed = 2;
					}
					else if (temp1 == 0 && temp2 != 0)
					{
						pressed = 3;
					}
					// Every value of test from 0 to 79 takes the same path, so the switch writes
					// pressed into ButtonStates[test] for all 80 buttons.
					switch (test)
					{
						case 0:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 1:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 2:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 3:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 4:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 5:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 6:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 7:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 8:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 9:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 10:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 11:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 12:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 13:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 14:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 15:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 16:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 17:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 18:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 19:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 20:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 21:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 22:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 23:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 24:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 25:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 26:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 27:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 28:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 29:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 30:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 31:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 32:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 33:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 34:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 35:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 36:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 37:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 38:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 39:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 40:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 41:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 42:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 43:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 44:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 45:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 46:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 47:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 48:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 49:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 50:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 51:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 52:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 53:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 54:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 55:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 56:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 57:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 58:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 59:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 60:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 61:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 62:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 63:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 64:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 65:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 66:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 67:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 68:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 69:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 70:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 71:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 72:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 73:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 74:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 75:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 76:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 77:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 78:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
						case 79:
							ArrButtonStates(ButtonStates, pressed, test);
							break;
					}
				}
			}
			// Entry 80 copies bit 0 of byte 2 directly, so a byte 2 of 0x01 or 0x03 gives 1, and
			// 0x00 or 0x02 gives 0. It shows the current state, not a change.
			byte k0low = (byte)(data[2] & 0x1);
			if (k0low == 0)
			{
				ButtonStates[80] = 0;
			}
			else
			{
				ButtonStates[80] = 1;
			}
			return ButtonStates;
		}

		/// <summary>
		/// Copies state into ButtonStates[ind] when state is 0..3. Any other value leaves the entry
		/// at the array's default of 0, but pressed only ever takes those four values.
		/// </summary>
		private void ArrButtonStates(int[] ButtonStates, int state, int ind)
		{
			if (state == 0)
			{
				ButtonStates[ind] = 0;
			}
			if (state == 1)
			{
				ButtonStates[ind] = 1;
			}
			if (state == 2)
			{
				ButtonStates[ind] = 2;
			}
			if (state == 3)
			{
				ButtonStates[ind] = 3;
			}
		}

		/// <summary>
		/// Timer1 is used to allow the user to get events back at a polling rate of 50ms.
		/// The Tick handler functions as the "GetXkeyData" method. This allows the user to 
		/// check the device every 50ms and receive any data sent from the device.
		/// </summary>
		/// <param name="sender">Automatically validated</param>
		/// <param name="e">Automatically validated</param>
		private void timer1_Tick(object sender, EventArgs e)
		{
			// Runs every 50 milliseconds on the UI thread. It first raises any pending
			// DeviceUnplug. Then, for each connected entry, it handles every report ReadData hands
			// back: it raises ButtonChange for changes in byte 2 and in the 80 button bits, raises
			// GenerateReportData for generated reports, and copies each report into lastdata
			// before looking at the next.
			if (disconnecteddevice)
			{
				XKeyPlugEventArgs w = new XKeyPlugEventArgs();
				w.PID = removeddevice.Pid;
				w.UID = removeddevice.UnitID;
				w.OEMVersionID = removeddevice.OEMVersion;
				w.PIEHandle = removeddevice.PieHandle;
				OnDeviceUnPlug(w);
				disconnecteddevice = false;
			}
			if (ConnectedDevices == null || ConnectedDevices.Count() == 0) { return; }
			for (int k = 0; k < ConnectedDevices.Count(); k++)
			{
				if (ConnectedDevices[k].PieHandle != -1)
				{
					// An entry that fails a target filter ends the whole tick with return, so
					// entries after it are not polled on this tick.
					if (TargetProductID != ConnectedDevices[k].Pid && TargetProductID != -1) { return; }
					if (TargetUnitID != ConnectedDevices[k].UnitID && TargetUnitID != -1) { return; }
					if (TargetOEMVersionID != ConnectedDevices[k].OEMVersion && TargetOEMVersionID != -1) { return; }

					int target = ConnectedDevices[k].PieHandle;
					byte[] data = null;

					// The loop runs while ReadData returns 0, handling each report it hands back
					// in order within one tick.
					while (devices[target].ReadData(ref data) == 0)
					{
						// This checks the library device's PID directly. A mismatch stops reading
						// this entry but moves on to the next one, unlike the filters above, which
						// end the tick.
						if (TargetProductID != devices[target].Pid && TargetProductID != -1) { break; }

						bool generatedData = false;
						// A report with byte 2 above 3 ends the tick. lastdata is not updated from
						// that report, and any further reports are left unread until the next
						// tick.
						if (data[2] > 3) { return; }
						if (data[2] == 0x02 || data[2] == 0x03)
						{
							generatedData = true;
						}

						// The UID is refreshed from every report before events are built, so a UID
						// changed on the unit appears in events without re-enumerating. It is
						// written again after lastdata is updated.
						ConnectedDevices[k].UnitID = data[1];
						// Bytes 13 to 16 form a big-endian timestamp, so bytes 00 01 02 03 give
						// 0x00010203 = 66051. The sum is built in long, so a byte 13 of 0x80 or
						// more still gives a positive value.
						long tempts = (0x01000000L * data[13] + 0x00010000 * data[14] + 0x00000100 * data[15] + data[16]);

						// This is the same byte-2 rule as in GetSecurityKey. Only a change with
						// bit 1 clear raises ButtonChange with CID 1081: 0x00 to 0x01 is a press,
						// 0x01 to 0x00 is a release, and a change to 0x02 or 0x03 raises nothing
						// here.
						if (data[2] != ConnectedDevices[k].lastdata[2])
						{
							byte temppress = (byte)(data[2] & 0x02);
							if (temppress == 0x00)
							{
								bool tempbool = true;
								byte g = (byte)(data[2] & 0x01);
								if (g == 0x00)
								{
									tempbool = false;
								}
								int tempPID = ConnectedDevices[k].Pid;
								int tempOEM = ConnectedDevices[k].OEMVersion;
								int tempUID = ConnectedDevices[k].UnitID;
								int tempCID = 1081;
								bool AltState = false, CtrlState = false, ShiftState = false;
								if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
								{
									AltState = true;
								}
								if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
								{
									CtrlState = true;
								}
								if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
								{
									ShiftState = true;
								}
								XKeyEventArgs e1 = new XKeyEventArgs(AltState, CtrlState, ShiftState);
								e1.PID = tempPID;
								e1.OEMVersionID = tempOEM;
								e1.UID = tempUID;
								e1.CID = tempCID;
								e1.PIEHandle = ConnectedDevices[k].PieHandle;
								e1.PressState = tempbool;
								e1.GeneratedData = generatedData;
								e1.TimeStamp = tempts;
								e1.ButtonStates = GetButtonStates(data, k);
								if (ButtonChange != null)
								{
									ButtonChange(e1);
								}
							}
						}

						// A generated report raises GenerateReportData with CID 0 and PressState
						// false, in addition to any button events that its bits produce below.
						if (generatedData)
						{
							bool AltState = false, CtrlState = false, ShiftState = false;
							if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
							{
								AltState = true;
							}
							if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
							{
								CtrlState = true;
							}
							if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
							{
								ShiftState = true;
							}
							XKeyEventArgs e1 = new XKeyEventArgs(AltState, CtrlState, ShiftState);
							e1.PID = ConnectedDevices[k].Pid;
							e1.OEMVersionID = ConnectedDevices[k].OEMVersion;
							e1.UID = ConnectedDevices[k].UnitID;
							e1.CID = 0;
							e1.PIEHandle = ConnectedDevices[k].PieHandle;
							e1.PressState = false;
							e1.GeneratedData = generatedData;
							e1.TimeStamp = tempts;
							e1.ButtonStates = GetButtonStates(data, k);
							if (GenerateReportData != null)
							{
								GenerateReportData(e1);
							}
						}

						// The button bits of a generated report are compared with lastdata like
						// any other report, so a button that stays down while a report is
						// generated raises no new event.
						int numberOfDIbytes = 10;
						int buttonsperbyte = 8;
						for (int j = 0; j < numberOfDIbytes; j++)
						{
							for (int i = 0; i < buttonsperbyte; i++)
							{
								int exp = (int)(Math.Pow(2, i));
								int test = ((buttonsperbyte) * j) + i;
								byte temp1 = (byte)(data[j + 3] & exp);
								byte temp2 = (byte)(ConnectedDevices[k].lastdata[j + 3] & exp);
								int pressed = 0;//0 none, 1 on, 2 held, 3 off
								if (temp1 != 0 && temp2 == 0)
								{
									pressed = 1;
								}
								else if (temp1 != 0 && temp2 != 0)
								{
									pressed = 2;
								}
								else if (temp1 == 0 && temp2 != 0)
								{
									pressed = 3;
								}
								int tempPID = ConnectedDevices[k].Pid;
								int tempOEM = ConnectedDevices[k].OEMVersion;
								int tempUID = ConnectedDevices[k].UnitID;
								int tempCID = 0;
								if (pressed == 1)
								{
									// The CID is 1001 plus the button number, so byte 12 bit 7 is
									// button 79, which gives CID 1080.
									switch (test)
									{
										case 0:
											tempCID = 1001;
											break;
										case 1:
											tempCID = 1002;
											break;
										case 2:
											tempCID = 1003;
											break;
										case 3:
											tempCID = 1004;
											break;
										case 4:
											tempCID = 1005;
											break;
										case 5:
											tempCID = 1006;
											break;
										case 6:
											tempCID = 1007;
											break;
										case 7:
											tempCID = 1008;
											break;
										case 8:
											tempCID = 1009;
											break;
										case 9:
											tempCID = 1010;
											break;
										case 10:
											tempCID = 1011;
											break;
										case 11:
											tempCID = 1012;
											break;
										case 12:
											tempCID = 1013;
											break;
										case 13:
											tempCID = 1014;
											break;
										case 14:
											tempCID = 1015;
											break;
										case 15:
											tempCID = 1016;
											break;
										case 16:
											tempCID = 1017;
											break;
										case 17:
											tempCID = 1018;
											break;
										case 18:
											tempCID = 1019;
											break;
										case 19:
											tempCID = 1020;
											break;
										case 20:
											tempCID = 1021;
											break;
										case 21:
											tempCID = 1022;
											break;
										case 22:
											tempCID = 1023;
											break;
										case 23:
											tempCID = 1024;
											break;
										case 24:
											tempCID = 1025;
											break;
										case 25:
											tempCID = 1026;
											break;
										case 26:
											tempCID = 1027;
											break;
										case 27:
											tempCID = 1028;
											break;
										case 28:
											tempCID = 1029;
											break;
										case 29:
											tempCID = 1030;
											break;
										case 30:
											tempCID = 1031;
											break;
										case 31:
											tempCID = 1032;
											break;
										case 32:
											tempCID = 1033;
											break;
										case 33:
											tempCID = 1034;
											break;
										case 34:
											tempCID = 1035;
											break;
										case 35:
											tempCID = 1036;
											break;
										case 36:
											tempCID = 1037;
											break;
										case 37:
											tempCID = 1038;
											break;
										case 38:
											tempCID = 1039;
											break;
										case 39:
											tempCID = 1040;
											break;
										case 40:
											tempCID = 1041;
											break;
										case 41:
											tempCID = 1042;
											break;
										case 42:
											tempCID = 1043;
											break;
										case 43:
											tempCID = 1044;
											break;
										case 44:
											tempCID = 1045;
											break;
										case 45:
											tempCID = 1046;
											break;
										case 46:
											tempCID = 1047;
											break;
										case 47:
											tempCID = 1048;
											break;
										case 48:
											tempCID = 1049;
											break;
										case 49:
											tempCID = 1050;
											break;
										case 50:
											tempCID = 1051;
											break;
										case 51:
											tempCID = 1052;
											break;
										case 52:
											tempCID = 1053;
											break;
										case 53:
											tempCID = 1054;
											break;
										case 54:
											tempCID = 1055;
											break;
										case 55:
											tempCID = 1056;
											break;
										case 56:
											tempCID = 1057;
											break;
										case 57:
											tempCID = 1058;
											break;
										case 58:
											tempCID = 1059;
											break;
										case 59:
											tempCID = 1060;
											break;
										case 60:
											tempCID = 1061;
											break;
										case 61:
											tempCID = 1062;
											break;
										case 62:
											tempCID = 1063;
											break;
										case 63:
											tempCID = 1064;
											break;
										case 64:
											tempCID = 1065;
											break;
										case 65:
											tempCID = 1066;
											break;
										case 66:
											tempCID = 1067;
											break;
										case 67:
											tempCID = 1068;
											break;
										case 68:
											tempCID = 1069;
											break;
										case 69:
											tempCID = 1070;
											break;
										case 70:
											tempCID = 1071;
											break;
										case 71:
											tempCID = 1072;
											break;
										case 72:
											tempCID = 1073;
											break;
										case 73:
											tempCID = 1074;
											break;
										case 74:
											tempCID = 1075;
											break;
										case 75:
											tempCID = 1076;
											break;
										case 76:
											tempCID = 1077;
											break;
										case 77:
											tempCID = 1078;
											break;
										case 78:
											tempCID = 1079;
											break;
										case 79:
											tempCID = 1080;
											break;
									}
									bool AltState = false, CtrlState = false, ShiftState = false;
									if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
									{
										AltState = true;
									}
									if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
									{
										CtrlState = true;
									}
									if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
									{
										ShiftState = true;
									}
									XKeyEventArgs e1 = new XKeyEventArgs(AltState, CtrlState, ShiftState);
									e1.PID = tempPID;
									e1.OEMVersionID = tempOEM;
									e1.UID = tempUID;
									e1.CID = tempCID;
									e1.PIEHandle = ConnectedDevices[k].PieHandle;
									e1.PressState = true;
									e1.GeneratedData = generatedData;
									e1.TimeStamp = tempts;
									e1.ButtonStates = GetButtonStates(data, k);
									if (ButtonChange != null)
									{
										ButtonChange(e1);
									}
								}
								else if (pressed == 3)
								{
									// Releases use the same mapping, with PressState set to false.
									switch (test)
									{
										case 0:
											tempCID = 1001;
											break;
										case 1:
											tempCID = 1002;
											break;
										case 2:
											tempCID = 1003;
											break;
										case 3:
											tempCID = 1004;
											break;
										case 4:
											tempCID = 1005;
											break;
										case 5:
											tempCID = 1006;
											break;
										case 6:
											tempCID = 1007;
											break;
										case 7:
											tempCID = 1008;
											break;
										case 8:
											tempCID = 1009;
											break;
										case 9:
											tempCID = 1010;
											break;
										case 10:
											tempCID = 1011;
											break;
										case 11:
											tempCID = 1012;
											break;
										case 12:
											tempCID = 1013;
											break;
										case 13:
											tempCID = 1014;
											break;
										case 14:
											tempCID = 1015;
											break;
										case 15:
											tempCID = 1016;
											break;
										case 16:
											tempCID = 1017;
											break;
										case 17:
											tempCID = 1018;
											break;
										case 18:
											tempCID = 1019;
											break;
										case 19:
											tempCID = 1020;
											break;
										case 20:
											tempCID = 1021;
											break;
										case 21:
											tempCID = 1022;
											break;
										case 22:
											tempCID = 1023;
											break;
										case 23:
											tempCID = 1024;
											break;
										case 24:
											tempCID = 1025;
											break;
										case 25:
											tempCID = 1026;
											break;
										case 26:
											tempCID = 1027;
											break;
										case 27:
											tempCID = 1028;
											break;
										case 28:
											tempCID = 1029;
											break;
										case 29:
											tempCID = 1030;
											break;
										case 30:
											tempCID = 1031;
											break;
										case 31:
											tempCID = 1032;
											break;
										case 32:
											tempCID = 1033;
											break;
										case 33:
											tempCID = 1034;
											break;
										case 34:
											tempCID = 1035;
											break;
										case 35:
											tempCID = 1036;
											break;
										case 36:
											tempCID = 1037;
											break;
										case 37:
											tempCID = 1038;
											break;
										case 38:
											tempCID = 1039;
											break;
										case 39:
											tempCID = 1040;
											break;
										case 40:
											tempCID = 1041;
											break;
										case 41:
											tempCID = 1042;
											break;
										case 42:
											tempCID = 1043;
											break;
										case 43:
											tempCID = 1044;
											break;
										case 44:
											tempCID = 1045;
											break;
										case 45:
											tempCID = 1046;
											break;
										case 46:
											tempCID = 1047;
											break;
										case 47:
											tempCID = 1048;
											break;
										case 48:
											tempCID = 1049;
											break;
										case 49:
											tempCID = 1050;
											break;
										case 50:
											tempCID = 1051;
											break;
										case 51:
											tempCID = 1052;
											break;
										case 52:
											tempCID = 1053;
											break;
										case 53:
											tempCID = 1054;
											break;
										case 54:
											tempCID = 1055;
											break;
										case 55:
											tempCID = 1056;
											break;
										case 56:
											tempCID = 1057;
											break;
										case 57:
											tempCID = 1058;
											break;
										case 58:
											tempCID = 1059;
											break;
										case 59:
											tempCID = 1060;
											break;
										case 60:
											tempCID = 1061;
											break;
										case 61:
											tempCID = 1062;
											break;
										case 62:
											tempCID = 1063;
											break;
										case 63:
											tempCID = 1064;
											break;
										case 64:
											tempCID = 1065;
											break;
										case 65:
											tempCID = 1066;
											break;
										case 66:
											tempCID = 1067;
											break;
										case 67:
											tempCID = 1068;
											break;
										case 68:
											tempCID = 1069;
											break;
										case 69:
											tempCID = 1070;
											break;
										case 70:
											tempCID = 1071;
											break;
										case 71:
											tempCID = 1072;
											break;
										case 72:
											tempCID = 1073;
											break;
										case 73:
											tempCID = 1074;
											break;
										case 74:
											tempCID = 1075;
											break;
										case 75:
											tempCID = 1076;
											break;
										case 76:
											tempCID = 1077;
											break;
										case 77:
											tempCID = 1078;
											break;
										case 78:
											tempCID = 1079;
											break;
										case 79:
											tempCID = 1080;
											break;
									}
									bool AltState = false, CtrlState = false, ShiftState = false;
									if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
									{
										AltState = true;
									}
									if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
									{
										CtrlState = true;
									}
									if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
									{
										ShiftState = true;
									}
									XKeyEventArgs e1 = new XKeyEventArgs(AltState, CtrlState, ShiftState);
									e1.PID = tempPID;
									e1.OEMVersionID = tempOEM;
									e1.UID = tempUID;
									e1.CID = tempCID;
									e1.PIEHandle = ConnectedDevices[k].PieHandle;
									e1.PressState = false;
									e1.GeneratedData = generatedData;
									e1.TimeStamp = tempts;
									e1.ButtonStates = GetButtonStates(data, k);
									if (ButtonChange != null)
									{
										ButtonChange(e1);
									}
								}
							}
						}
						// Copies ReadLength bytes, so data must be at least that long. lastdata
						// now holds this report for the next comparison and for GetButtonStates.
						for (int i = 0; i < devices[target].ReadLength; i++)
						{
							ConnectedDevices[k].lastdata[i] = data[i];
						}
						ConnectedDevices[k].UnitID = data[1];
					}
				}
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="container">Container Control</param>
		public Xk60_80_(IContainer container)
			: this()
		{
			// This constructor enumerates through this() and then adds the component to the
			// container, which disposes it together with the container, and Dispose drops the
			// device notification.
			container.Add(this);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="parentControl">Parent Control</param>
		public Xk60_80_(ContainerControl parentControl)
			: this()
		{
			// Setting ContainerControl hooks the parent's HandleCreated, which is where arrival
			// registration happens. Without a parent, plug-in messages never reach this component.
			ContainerControl = parentControl;
		}

		/// <summary>
		/// Gets or Sets the Container Control
		/// </summary>
		public ContainerControl ContainerControl
		{
			get
			{
				return parentControl;
			}
			set
			{
				// value must not be null, because the handler is attached to it immediately, and
				// each assignment adds another subscription. If the parent's handle already
				// exists, no registration happens until that handle is created again.
				parentControl = value;
				parentControl.HandleCreated += new System.EventHandler(this.parentControl_HandleCreated);
			}
		}
		private ContainerControl parentControl;


		private void parentControl_HandleCreated(object sender, EventArgs e)
		{
			// MessageSnooper subclasses the parent window so that WM_DEVICECHANGE reaches this
			// component. A new one is made each time the handle is created.
			snooper = new MessageSnooper(this, parentControl.Handle);
			// Size must hold the marshalled size of the buffer before RegisterDeviceNotification
			// reads it.
			dbi.Size = Marshal.SizeOf(dbi);
			dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
			UnregisterDeviceNotification(deviceNotificationHandle);
			// Any earlier registration is dropped first, so each instance keeps only one live
			// registration. The first time through, the handle passed to
			// UnregisterDeviceNotification is still IntPtr.Zero.
			deviceNotificationHandle = RegisterDeviceNotification(parentControl.Handle, dbi, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
		}
		private MessageSnooper snooper;

		/// <summary>
		/// This is a NativeWindow subclass of the parent window. It watches for device arrivals,
		/// re-enumerates the owner for matching units, and passes every message on to the window's
		/// original procedure.
		/// </summary>
		private class MessageSnooper : System.Windows.Forms.NativeWindow
		{
			Xk60_80_ owner;
			public MessageSnooper(Xk60_80_ owner, IntPtr handle)
			{
				this.owner = owner;
				this.AssignHandle(handle);
			}
			protected override void WndProc(ref System.Windows.Forms.Message m)
			{
				switch (m.Msg)
				{
					// On WM_DESTROY the handle is released so the subclass does not outlive the
					// window. The message still goes on to base.WndProc.
					case WM_DESTROY:	//Process Shutting Down
						this.ReleaseHandle();
						break;
					case WM_DEVICECHANGE:	//Device Change
						int wp = (int)m.WParam;
						if (wp == DBT_DEVICEARRIVAL)
						{
							// The broadcast header holds the size at offset 0 and the device type
							// at offset 4. Only interface broadcasts are then marshalled as
							// DEV_BROADCAST_DEVICEINTERFACE.
							int devType = Marshal.ReadInt32(m.LParam, 4);
							switch (devType)
							{
								case DBT_DEVTYP_DEVICEINTERFACE:
									DEV_BROADCAST_DEVICEINTERFACE devInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
									string devicename = devInterface.dbcc_name1;
									// The device path is upper-cased before the vendor marker
									// string is matched. The four characters after the first
									// "PID_" are taken as the product ID in hex: a path containing
									// PID_0443 yields "0443", which Convert.ToInt32 turns into
									// 0x443, or 1091.
									if (devicename.ToUpper().IndexOf("USB#VID_05F3") != -1)
									{
										int start = devicename.ToUpper().IndexOf("PID_");
										string pidfound = devicename.Substring(start + 4, 4).ToUpper();

										if (pidfound == "0441" || pidfound == "0443" || pidfound == "0461" || pidfound == "0463")
										{
											int pid = Convert.ToInt32(pidfound, 16);
											// When a target PID is set, arrivals of the other
											// three PIDs are ignored. The break leaves the switch,
											// and the message still reaches base.WndProc.
											if (owner._TargetProductID != -1)
											{
												if (pid != owner._TargetProductID)
												{
													break;
												}
											}
											// Enumerate is retried until the expected PID appears
											// or 11 attempts have been made, with a
											// 200-millisecond sleep after each. The window's
											// message loop and the polling timer are blocked
											// meanwhile, for up to about 2.2 seconds plus the
											// enumeration time.
											int tries = 0;
											EnumerationSuccess = false;
											expectedPID = pid;
											while (!EnumerationSuccess)
											{
												// IsPluginEnum is set before every attempt, so each
												// Enumerate raises DevicePlug for new units even
												// when nothing was connected before.
												IsPluginEnum = true;
												owner.Enumerate();
												Thread.Sleep(200);
												tries++;
												if (tries > 10)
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
						}
						break;
				}
				base.WndProc(ref m);
			}
		}

		/// <summary>
		/// The delegate is copied to a local, so the null check and the call use the same handler
		/// list even if a subscriber is removed in between.
		/// </summary>
		protected void OnDevicePlug(XKeyPlugEventArgs e)
		{
			OnDeviceChangeHandler handler = DevicePlug;
			if (handler != null)
			{
				handler(e);
			}
		}
		protected void OnDeviceUnPlug(XKeyPlugEventArgs e)
		{
			OnDeviceChangeHandler handler = DeviceUnplug;
			if (handler != null)
			{
				handler(e);
			}
		}

		/// <summary>
		///     OnButtonHandler
		/// </summary>
		[Description("Executed when X-keys button is pressed or released.")]
		public event OnButtonHandler ButtonChange;

		/// <summary>
		/// The events use these single-argument delegates and are raised synchronously on the
		/// thread that produced them: the UI timer, WndProc, or the code that called Enumerate or
		/// GetSecurityKey.
		/// </summary>
		public delegate void OnButtonHandler(XKeyEventArgs e);

		/// <summary>
		///     DevicePlug
		/// </summary>
		[Description("Executed when device is plugged in.")]
		public event OnDeviceChangeHandler DevicePlug;

		public delegate void OnDeviceChangeHandler(XKeyPlugEventArgs e);

		/// <summary>
		///     DeviceUnplug
		/// </summary>
		[Description("Executed when device is unplugged.")]
		public event OnDeviceChangeHandler DeviceUnplug;

		/// <summary>
		///     GeneratedReports
		/// </summary>
		[Description("Generates an input report from selected device(s).")]
		public event OnGenerateReportData GenerateReportData;

		public delegate void OnGenerateReportData(XKeyEventArgs e);

		public override ISite Site
		{
			set
			{
				base.Site = value;
				if (value == null)
				{
					return;
				}

				// Only a site that offers IDesignerHost gets past this point, and its root
				// component becomes ContainerControl when it is one.
				IDesignerHost host = (IDesignerHost)(value.GetService(typeof(IDesignerHost)));
				if (host == null)
				{
					return;
				}

				IComponent rootComponent = host.RootComponent;

				if (rootComponent is ContainerControl)
				{
					// This assignment goes through the ContainerControl setter, so it also
					// subscribes to the root's HandleCreated at design time.
					ContainerControl = rootComponent as ContainerControl;
				}
			}
		}
	}
}
