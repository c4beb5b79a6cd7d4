// A caller's program: a form with the four components, whose events are printed to the console.
// Once the form is shown it plays the person at the keypads through the stand-in units: it plugs
// one unit of each family, presses a key on each, turns the jog, lights a key or writes the LCD,
// prints what each unit received, pulls the units out and closes.
using System;
using System.Threading;
using System.Windows.Forms;
using PIEHid32Net;
using XK_60_80;
using Xk12Jog;
using XK16_8_4;
using Xk16LCD;

static class Program
{
	[STAThread]
	static void Main()
	{
		Form form = new Form();
		form.Text = "Keypads";
		Xk60_80_ xk60 = new Xk60_80_(form);
		Xk12Jog_ jog = new Xk12Jog_(form);
		Xk16_8_4_ xk16 = new Xk16_8_4_(form);
		Xk16LCD_ lcd = new Xk16LCD_(form);

		xk60.DevicePlug += e => Console.WriteLine("Xk60_80_ DevicePlug PID {0:X} UID {1}", e.PID, e.UID);
		xk60.DeviceUnplug += e => Console.WriteLine("Xk60_80_ DeviceUnplug PID {0:X} UID {1}", e.PID, e.UID);
		xk60.ButtonChange += e => Console.WriteLine("Xk60_80_ ButtonChange PID {0:X} UID {1} CID {2} PressState {3}", e.PID, e.UID, e.CID, e.PressState);
		xk60.GenerateReportData += e => Console.WriteLine("Xk60_80_ GenerateReportData PID {0:X} UID {1}", e.PID, e.UID);
		jog.DevicePlug += e => Console.WriteLine("Xk12Jog_ DevicePlug PID {0:X} UID {1}", e.PID, e.UID);
		jog.DeviceUnplug += e => Console.WriteLine("Xk12Jog_ DeviceUnplug PID {0:X} UID {1}", e.PID, e.UID);
		jog.ButtonChange += e => Console.WriteLine("Xk12Jog_ ButtonChange PID {0:X} UID {1} CID {2} PressState {3}", e.PID, e.UID, e.CID, e.PressState);
		jog.GenerateReportData += e => Console.WriteLine("Xk12Jog_ GenerateReportData PID {0:X} UID {1}", e.PID, e.UID);
		jog.JogChange += e => Console.WriteLine("Xk12Jog_ JogChange PID {0:X} UID {1} Jog {2}", e.PID, e.UID, e.Jog);
		jog.ShuttleChange += e => Console.WriteLine("Xk12Jog_ ShuttleChange PID {0:X} UID {1} Shuttle {2} ShuttleRaw {3}", e.PID, e.UID, e.Shuttle, e.ShuttleRaw);
		xk16.DevicePlug += e => Console.WriteLine("Xk16_8_4_ DevicePlug PID {0:X} UID {1}", e.PID, e.UID);
		xk16.DeviceUnplug += e => Console.WriteLine("Xk16_8_4_ DeviceUnplug PID {0:X} UID {1}", e.PID, e.UID);
		xk16.ButtonChange += e => Console.WriteLine("Xk16_8_4_ ButtonChange PID {0:X} UID {1} CID {2} PressState {3}", e.PID, e.UID, e.CID, e.PressState);
		xk16.GenerateReportData += e => Console.WriteLine("Xk16_8_4_ GenerateReportData PID {0:X} UID {1}", e.PID, e.UID);
		lcd.DevicePlug += e => Console.WriteLine("Xk16LCD_ DevicePlug PID {0:X} UID {1}", e.PID, e.UID);
		lcd.DeviceUnplug += e => Console.WriteLine("Xk16LCD_ DeviceUnplug PID {0:X} UID {1}", e.PID, e.UID);
		lcd.ButtonChange += e => Console.WriteLine("Xk16LCD_ ButtonChange PID {0:X} UID {1} CID {2} PressState {3}", e.PID, e.UID, e.CID, e.PressState);
		lcd.GenerateReportData += e => Console.WriteLine("Xk16LCD_ GenerateReportData PID {0:X} UID {1}", e.PID, e.UID);

		form.Shown += delegate
		{
			PIEDevice[] units = { PIEDevice.Plug(0x441, 0, 1, 10), PIEDevice.Plug(0x426, 0, 2, 10), PIEDevice.Plug(0x419, 0, 3, 10), PIEDevice.Plug(0x524, 0, 4, 10) };
			foreach (PIEDevice unit in units)
			{
				unit.Input(0, 0, 0, 0x01);
				Pump();
				unit.Input(0, 0, 0, 0x00);
				Pump();
			}
			units[1].Input(0, 0, 0, 0, 0, 0, 0, 5, 0xFE);
			Pump();

			xk60.SetBacklightLED(0, 1, 0, 1);
			jog.SetBacklightLED(0, 1, 0, 1);
			xk16.SetBacklightLED(0, 1, 1);
			lcd.SetLCDRow(0, 1, 1, "Hello");
			foreach (PIEDevice unit in units)
			{
				Console.WriteLine("PID {0:X} received:", unit.Pid);
				foreach (byte[] report in unit.Received)
				{
					Console.WriteLine("  " + BitConverter.ToString(report));
				}
			}

			foreach (PIEDevice unit in units)
			{
				unit.Unplug();
				Pump();
			}
			form.Close();
		};
		Application.Run(form);
	}

	/// <summary>Lets the components' timers read what the units sent.</summary>
	static void Pump()
	{
		DateTime end = DateTime.Now.AddMilliseconds(150);
		while (DateTime.Now < end)
		{
			Application.DoEvents();
			Thread.Sleep(5);
		}
	}
}
