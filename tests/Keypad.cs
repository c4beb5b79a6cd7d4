using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PIEHid32Net;

/// <summary>What the tests share: pumping the message loop so the components' timers tick, and cleaning up.</summary>
static class Keypad
{
	/// <summary>Runs the Windows Forms message loop for the given time.</summary>
	public static void Pump(int milliseconds = 200)
	{
		DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
		while (DateTime.Now < end)
		{
			Application.DoEvents();
			Thread.Sleep(5);
		}
	}

	/// <summary>Pulls the units out, lets the component hear it, and disposes the component.</summary>
	public static void Release(IComponent component, params PIEDevice[] units)
	{
		foreach (PIEDevice unit in units)
		{
			unit.Unplug();
		}
		Pump(100);
		component.Dispose();
	}

	/// <summary>The first bytes of the last output report the unit received.</summary>
	public static byte[] Last(PIEDevice unit, int count)
	{
		return unit.Received[unit.Received.Count - 1].Take(count).ToArray();
	}

	/// <summary>Runs the call while a Forms timer closes the "Out Of Range" box; tells whether the box showed.</summary>
	public static bool ClosesWarningBox(Action call)
	{
		bool shown = false;
		using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
		{
			timer.Interval = 50;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					if (form.Text == "Out Of Range")
					{
						shown = true;
						form.Close();
						break;
					}
				}
			};
			timer.Start();
			call();
		}
		return shown;
	}
}
