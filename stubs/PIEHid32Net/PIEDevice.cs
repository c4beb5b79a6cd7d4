// Stand-in for the HID library (namespace PIEHid32Net) and for the keypads behind it. Neither
// the library nor a keypad is on these machines, so each PIEDevice here is a unit that lives in
// memory: Plug() puts one in, Input() queues the reports its keys would send, Received keeps what
// the components wrote to it, and Unplug() pulls it out. It answers the commands the components
// wait for (0xD6, 0xC1, 0xB1) from its own state. Written from the components' calls alone.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PIEHid32Net
{
	public interface PIEErrorHandler
	{
		void HandlePIEHidError(PIEDevice sourceDevice, int error);
	}

	public class PIEDevice
	{
		public enum ErrorCodes
		{
			NO_ERROR = 0,
			INTERFACE_CLAIMED = 304,
			PIEDEVICE_NOT_CONNECTED = 404
		}

		/// <summary>Returned by reads and writes on a unit that is not set up.</summary>
		const int INTERFACE_NOT_OPEN = 302;
		/// <summary>Returned by reads and writes on a pulled unit, and handed to the error handler.</summary>
		const int DEVICE_REMOVED = 307;

		static readonly List<PIEDevice> plugged = new List<PIEDevice>();

		public int Pid { get; private set; }
		public int Version { get; private set; }
		public int HidUsagePage { get { return 0x0C; } }
		public int ReadLength { get { return 37; } }
		public int WriteLength { get { return 36; } }
		public string ProductString { get { return "Stand-in unit"; } }
		public bool suppressDuplicateReports;

		/// <summary>Every output report the unit got, in order.</summary>
		public List<byte[]> Received = new List<byte[]>();

		int unitId;
		int firmware;
		byte[] key;
		byte[] lastInput;
		bool open;
		bool isPlugged;
		PIEErrorHandler errorHandler;
		readonly Queue<byte[]> reports = new Queue<byte[]>();

		/// <summary>The units plugged now, the same objects on every call.</summary>
		public static PIEDevice[] EnumeratePIE()
		{
			lock (plugged)
			{
				return plugged.ToArray();
			}
		}

		/// <summary>Plugs a unit in and announces it to the windows registered for device notifications.</summary>
		public static PIEDevice Plug(int pid, int version, int unitId, int firmware)
		{
			PIEDevice unit = new PIEDevice();
			unit.Pid = pid;
			unit.Version = version;
			unit.unitId = unitId;
			unit.firmware = firmware;
			unit.isPlugged = true;
			lock (plugged)
			{
				plugged.Add(unit);
			}
			AnnounceArrival(pid);
			return unit;
		}

		/// <summary>Pulls the unit out; the error handler set on it hears 307.</summary>
		public void Unplug()
		{
			lock (plugged)
			{
				plugged.Remove(this);
			}
			isPlugged = false;
			open = false;
			if (errorHandler != null)
			{
				errorHandler.HandlePIEHidError(this, DEVICE_REMOVED);
			}
		}

		/// <summary>Queues an input report as the unit sends it, with its UID in byte 1.</summary>
		public void Input(params byte[] report)
		{
			byte[] data = new byte[ReadLength];
			Array.Copy(report, data, Math.Min(report.Length, ReadLength));
			data[1] = (byte)unitId;
			lastInput = data;
			Queue(data);
		}

		public int SetupInterface()
		{
			if (!isPlugged)
			{
				return DEVICE_REMOVED;
			}
			open = true;
			return 0;
		}

		public void CloseInterface()
		{
			open = false;
		}

		public void SetErrorCallback(PIEErrorHandler handler)
		{
			errorHandler = handler;
		}

		public int WriteData(byte[] data)
		{
			int state = State();
			if (state != 0)
			{
				return state;
			}
			Received.Add((byte[])data.Clone());
			switch (data[1])
			{
				case 0xD6:
					byte[] descriptor = Answer(0xD6);
					descriptor[11] = (byte)firmware;
					descriptor[ReadLength - 1] = (byte)(key != null ? 0xF0 : 0x00);
					Queue(descriptor);
					break;
				case 0xBD:
					unitId = data[2];
					break;
				case 0xC3:
					Version = data[2] + 256 * data[3];
					break;
				case 0xC0:
					key = new byte[] { data[2], data[3], data[4], data[5] };
					break;
				case 0xC1:
					byte[] k = key ?? new byte[4];
					int r0, r1, r2, r3;
					DongleCheck2(k[0], k[1], k[2], k[3], data[2], data[3], data[4], data[5], out r0, out r1, out r2, out r3);
					byte[] check = Answer(0xC1);
					check[3] = (byte)r0;
					check[4] = (byte)r1;
					check[5] = (byte)r2;
					check[6] = (byte)r3;
					Queue(check);
					break;
				case 0xB1:
					byte[] generated = lastInput != null ? (byte[])lastInput.Clone() : new byte[ReadLength];
					generated[1] = (byte)unitId;
					generated[2] |= 0x02;
					Queue(generated);
					break;
			}
			return 0;
		}

		public int ReadData(ref byte[] data)
		{
			return BlockingReadData(ref data, 0);
		}

		/// <summary>The next queued report, waiting up to maxMilliseconds for one before 304.</summary>
		public int BlockingReadData(ref byte[] data, int maxMilliseconds)
		{
			int state = State();
			if (state != 0)
			{
				return state;
			}
			lock (reports)
			{
				if (reports.Count == 0)
				{
					Monitor.Wait(reports, maxMilliseconds);
				}
				if (reports.Count == 0)
				{
					return (int)ErrorCodes.INTERFACE_CLAIMED;
				}
				data = (byte[])reports.Dequeue().Clone();
			}
			return 0;
		}

		/// <summary>
		/// Keyed answer to a challenge: each output byte runs all eight inputs through its own chain
		/// of byte permutations, so changing any one key or challenge byte changes every output byte.
		/// </summary>
		public static void DongleCheck2(int k0, int k1, int k2, int k3, int n0, int n1, int n2, int n3, out int r0, out int r1, out int r2, out int r3)
		{
			int[] input = { k0, k1, k2, k3, n0, n1, n2, n3 };
			int[] r = new int[4];
			for (int j = 0; j < 4; j++)
			{
				int acc = 0x5B + 0x29 * j;
				foreach (int v in input)
				{
					acc = (acc * (2 * j + 0x95) + 0x3D) & 0xFF;
					acc = ((acc << 3) | (acc >> 5)) & 0xFF;
					acc ^= v & 0xFF;
				}
				r[j] = acc;
			}
			r0 = r[0];
			r1 = r[1];
			r2 = r[2];
			r3 = r[3];
		}

		int State()
		{
			if (!isPlugged)
			{
				return DEVICE_REMOVED;
			}
			return open ? 0 : INTERFACE_NOT_OPEN;
		}

		byte[] Answer(byte command)
		{
			byte[] answer = new byte[ReadLength];
			answer[1] = (byte)unitId;
			answer[2] = command;
			return answer;
		}

		void Queue(byte[] data)
		{
			lock (reports)
			{
				reports.Enqueue(data);
				Monitor.PulseAll(reports);
			}
		}

		[DllImport("user32.dll")]
		static extern int RegisteredWindows(IntPtr[] list, int max);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public uint dbcc_size;
			public uint dbcc_devicetype;
			public uint dbcc_reserved;
			public Guid dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string dbcc_name1;
		}

		/// <summary>
		/// Sends each registered window WM_DEVICECHANGE / DBT_DEVICEARRIVAL with the unit's device
		/// path, through Mono's own Windows Forms dispatch.
		/// </summary>
		static void AnnounceArrival(int pid)
		{
			IntPtr[] windows = new IntPtr[256];
			int count = RegisteredWindows(windows, windows.Length);
			if (count == 0)
			{
				return;
			}
			DEV_BROADCAST_DEVICEINTERFACE arrival = new DEV_BROADCAST_DEVICEINTERFACE();
			arrival.dbcc_size = (uint)Marshal.SizeOf(arrival);
			arrival.dbcc_devicetype = 5;
			arrival.dbcc_name1 = string.Format(@"\\?\USB#VID_05F3&PID_{0:X4}#0000#{{a5dcbf10-6530-11d2-901f-00c04fb951ed}}", pid);
			IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(arrival));
			try
			{
				Marshal.StructureToPtr(arrival, lParam, false);
				Type xplatUI = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
				Type hwnd = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd");
				MethodInfo find = hwnd.GetMethod("ObjectFromHandle", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				FieldInfo zombie = hwnd.GetField("zombie", BindingFlags.Instance | BindingFlags.NonPublic);
				MethodInfo send = null;
				foreach (MethodInfo method in xplatUI.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (method.Name == "SendMessage" && method.GetParameters().Length == 4 && method.GetParameters()[1].ParameterType.IsEnum)
					{
						send = method;
					}
				}
				object message = Enum.ToObject(send.GetParameters()[1].ParameterType, 0x219);
				for (int i = 0; i < count; i++)
				{
					// A window that is destroyed hears nothing, as on Windows.
					object window = find.Invoke(null, new object[] { windows[i] });
					if (window == null || (bool)zombie.GetValue(window))
					{
						continue;
					}
					send.Invoke(null, new object[] { windows[i], message, (IntPtr)0x8000, lParam });
				}
			}
			finally
			{
				Marshal.FreeHGlobal(lParam);
			}
		}
	}
}
