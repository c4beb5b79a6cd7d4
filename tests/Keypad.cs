using System;
using System.ComponentModel;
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
}
