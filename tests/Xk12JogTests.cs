/*
 * Checks the Xk12Jog_ component against units that PIEDevice keeps in memory. It covers which
 * units the component lists and filters, which events their input reports raise, and which output
 * bytes its calls write. Each test plugs units, builds the component and queues input with Input.
 * It then runs Keypad.Pump so the component's timers read the queue, and asserts on the events or
 * on unit.Received. Plugged units sit in a static list that every test shares, so each test pulls
 * its units out in finally through Keypad.Release. A unit left in would be counted by the next
 * test's ConnectedDevices.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PIEHid32Net;
using Xunit;
using Xk12Jog;

public class Xk12JogTests
{
	[Fact]
	public void ListsTheUnitsOfItsFamily()
	{
		// FirmwareVersion 10 below matches the firmware argument given to Plug.
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 3, 10);
		// Plugged alongside to show that a unit of another product ID is left out of the list.
		PIEDevice other = PIEDevice.Plug(0x441, 0, 4, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		try
		{
			Assert.Single(keypad.ConnectedDevices);
			Assert.Equal(0x426, keypad.ConnectedDevices[0].Pid);
			Assert.Equal(3, keypad.ConnectedDevices[0].UnitID);
			Assert.Equal(10, keypad.ConnectedDevices[0].FirmwareVersion);
		}
		finally
		{
			Keypad.Release(keypad, unit, other);
		}
	}

	[Fact]
	public void TargetsKeepOnlyTheMatchingUnits()
	{
		PIEDevice first = PIEDevice.Plug(0x426, 0, 1, 10);
		PIEDevice second = PIEDevice.Plug(0x428, 0, 2, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		try
		{
			Assert.Equal(2, keypad.ConnectedDevices.Length);
			keypad.TargetProductID = 0x428;
			Assert.Equal(2, Assert.Single(keypad.ConnectedDevices).UnitID);
			// 0x427 is refused and the property reads back -1, which then filters nothing by
			// product, so the unit filter alone picks 0x426 next.
			keypad.TargetProductID = 0x427;
			Assert.Equal(-1, keypad.TargetProductID);
			keypad.TargetUnitID = 1;
			Assert.Equal(0x426, Assert.Single(keypad.ConnectedDevices).Pid);
			// A unit ID that no unit has leaves ConnectedDevices null rather than empty.
			keypad.TargetUnitID = 7;
			Assert.Null(keypad.ConnectedDevices);
		}
		finally
		{
			Keypad.Release(keypad, first, second);
		}
	}

	[Fact]
	public void KeysRaiseButtonChangeDownThenUp()
	{
		PIEDevice unit = PIEDevice.Plug(0x428, 0, 5, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		keypad.ButtonChange += changes.Add;
		try
		{
			// Input pads each report to 37 bytes and overwrites byte 1 with the unit's UID, 5.
			// Here bit 0x02 of byte 3 is pressed and bytes 9 to 12 carry the timestamp. The
			// reports that follow release it, press and release bit 0x04 of byte 6, then press and
			// release bit 0x01 of byte 2.
			unit.Input(0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0x80, 0x01, 0x02, 0x03);
			unit.Input(0, 0, 0, 0x00);
			unit.Input(0, 0, 0, 0, 0, 0, 0x04);
			unit.Input(0, 0, 0);
			unit.Input(0, 0, 0x01);
			unit.Input(0, 0, 0x00);
			// Input only queues, so nothing is raised until the pump lets the component's timers
			// read the queue.
			Keypad.Pump();
			// Byte 3 bit 0x02 maps to CID 1002, byte 6 bit 0x04 to 1012 and byte 2 bit 0x01 to
			// 1013, and each is raised once down and once up.
			Assert.Equal(new[] { 1002, 1002, 1012, 1012, 1013, 1013 }, changes.ConvertAll(e => e.CID));
			Assert.Equal(new[] { true, false, true, false, true, false }, changes.ConvertAll(e => e.PressState));
			Assert.Equal(5, changes[0].UID);
			// Bytes 9 to 12 read most significant first, so 0x80, 0x01, 0x02, 0x03 gives
			// 0x80010203 as a positive long.
			Assert.Equal(0x80010203L, changes[0].TimeStamp);
			// ButtonStates holds 1 for the key on its press and 3 on its release, and the byte 2
			// key sits at index 24.
			Assert.Equal(1, changes[0].ButtonStates[1]);
			Assert.Equal(3, changes[1].ButtonStates[1]);
			Assert.Equal(1, changes[4].ButtonStates[24]);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void JogAndShuttleRaiseTheirEvents()
	{
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 1, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		List<XKeyJogArgs> jogs = new List<XKeyJogArgs>();
		List<XKeyShuttleArgs> shuttles = new List<XKeyShuttleArgs>();
		keypad.JogChange += jogs.Add;
		keypad.ShuttleChange += shuttles.Add;
		try
		{
			// Byte 7 carries the jog and byte 8 the shuttle. All three reports keep the jog at 1,
			// and only one JogChange results. The shuttle goes 0, then 0xFD, then 0x80, which
			// raises two ShuttleChange events.
			unit.Input(0, 0, 0, 0, 0, 0, 0, 1);
			unit.Input(0, 0, 0, 0, 0, 0, 0, 1, 0xFD);
			unit.Input(0, 0, 0, 0, 0, 0, 0, 1, 0x80);
			Keypad.Pump();
			Assert.Equal(1, Assert.Single(jogs).Jog);
			// 0xFD reads as -3, but 0x80 reads as 128 rather than -128, while ShuttleRaw keeps the
			// byte as sent.
			Assert.Equal(new[] { -3, 128 }, shuttles.ConvertAll(e => e.Shuttle));
			Assert.Equal(new[] { 0xFD, 0x80 }, shuttles.ConvertAll(e => e.ShuttleRaw));

			// The jog moves to 2 with the shuttle unchanged, which adds one JogChange.
			unit.Input(0, 0, 0, 0x01, 0, 0, 0, 2, 0x80);
			Keypad.Pump();
			Assert.Equal(new[] { 1, 2 }, jogs.ConvertAll(e => e.Jog));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void GenerateReportRaisesGenerateReportData()
	{
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 1, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		List<XKeyEventArgs> generated = new List<XKeyEventArgs>();
		List<XKeyJogArgs> jogs = new List<XKeyJogArgs>();
		keypad.GenerateReportData += generated.Add;
		try
		{
			// This press and jog 4 are read before ButtonChange and JogChange are subscribed, so
			// those lists hold only what GenerateReport brings back.
			unit.Input(0, 0, 0, 0x01, 0, 0, 0, 4);
			Keypad.Pump();
			keypad.ButtonChange += changes.Add;
			keypad.JogChange += jogs.Add;
			// The unit answers 0xB1 with a copy of its last input with bit 0x02 of byte 2 set.
			// That report raises GenerateReportData and a JogChange with the jog it carries, but
			// no ButtonChange.
			keypad.GenerateReport(0);
			Keypad.Pump();
			XKeyEventArgs report = Assert.Single(generated);
			Assert.True(report.GeneratedData);
			// State 2 is reported for the key still held from the first report, where a fresh
			// press gave 1 and a release 3.
			Assert.Equal(2, report.ButtonStates[0]);
			Assert.Equal(4, Assert.Single(jogs).Jog);
			Assert.Empty(changes);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void PlugAndUnplugWhileTheFormRuns()
	{
		Form form = new Form();
		Xk12Jog_ keypad = new Xk12Jog_(form);
		List<XKeyPlugEventArgs> plugs = new List<XKeyPlugEventArgs>();
		List<XKeyPlugEventArgs> unplugs = new List<XKeyPlugEventArgs>();
		keypad.DevicePlug += plugs.Add;
		keypad.DeviceUnplug += unplugs.Add;
		form.Show();
		Keypad.Pump();
		// The unit is plugged only after the form is shown and pumped, so the arrival message that
		// Plug sends to registered windows has a live window to reach.
		PIEDevice unit = PIEDevice.Plug(0x428, 0, 6, 10);
		try
		{
			Keypad.Pump();
			XKeyPlugEventArgs plug = Assert.Single(plugs);
			Assert.Equal(0x428, plug.PID);
			Assert.Equal(6, plug.UID);
			Assert.Equal(6, Assert.Single(keypad.ConnectedDevices).UnitID);
			// Unplug hands 307 to the error handler set on the unit. After that, DeviceUnplug
			// carries the UID and the list is empty, not null.
			unit.Unplug();
			Keypad.Pump();
			Assert.Equal(6, Assert.Single(unplugs).UID);
			Assert.Empty(keypad.ConnectedDevices);
		}
		finally
		{
			// The unit is already out, so Release gets no units and only disposes the component,
			// after the form.
			form.Dispose();
			Keypad.Release(keypad);
		}
	}

	[Fact]
	public void LightsSendTheirReports()
	{
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 1, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		try
		{
			// WriteData records each report as it is made, so these asserts need no pump. Byte 1
			// is the command and the rest are its arguments. The indicators share 0xB3, with 7 for
			// red and 6 for green.
			keypad.SetRedIndicator(0, 2);
			Assert.Equal(new byte[] { 0, 0xB3, 7, 2 }, Keypad.Last(unit, 4));
			keypad.SetGreenIndicator(0, 1);
			Assert.Equal(new byte[] { 0, 0xB3, 6, 1 }, Keypad.Last(unit, 4));
			// Key 13 with third argument 1 goes out as 48 in byte 2.
			keypad.SetBacklightLED(0, 13, 1, 1);
			Assert.Equal(new byte[] { 0, 0xB5, 48, 1 }, Keypad.Last(unit, 4));
			keypad.SetBacklightIntensity(0, 30, 15);
			Assert.Equal(new byte[] { 0, 0xBB, 30, 15 }, Keypad.Last(unit, 4));
			keypad.SetFlashFrequency(0, 1);
			Assert.Equal(new byte[] { 0, 0xB4, 1 }, Keypad.Last(unit, 3));
			keypad.SaveBacklightState(0);
			Assert.Equal(new byte[] { 0, 0xC7, 1 }, Keypad.Last(unit, 3));
			// The three booleans fill bits 0 to 2 of byte 3, so false, true, true gives 0x06.
			keypad.SetRowsOfBacklights(0, 1, false, true, true);
			Assert.Equal(new byte[] { 0, 0xB6, 1, 0x06 }, Keypad.Last(unit, 4));
			keypad.ToggleBacklights(0);
			Assert.Equal(new byte[] { 0, 0xB8, 0 }, Keypad.Last(unit, 3));
			// SetAllBlue and SetAllRed reuse 0xB6, with 0 or 1 in byte 2 and every bit set when
			// true.
			keypad.SetAllBlue(0, true);
			Assert.Equal(new byte[] { 0, 0xB6, 0, 0xFF }, Keypad.Last(unit, 4));
			keypad.SetAllRed(0, true);
			Assert.Equal(new byte[] { 0, 0xB6, 1, 0xFF }, Keypad.Last(unit, 4));

			int count = unit.Received.Count;
			// Key 25, key 0, state -1 and device index -1 are each refused with nothing written,
			// so the count stays the same.
			keypad.SetBacklightLED(0, 25, 0, 1);
			keypad.SetBacklightLED(0, 0, 0, 1);
			keypad.SetBacklightLED(0, 1, 0, -1);
			keypad.SetRedIndicator(-1, 1);
			Assert.Equal(count, unit.Received.Count);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void IdentityChangesReachTheUnitAndTheList()
	{
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 2, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		try
		{
			// 300 does not fit a byte and goes out as 255. The unit stores byte 2 as its UID, so a
			// fresh Enumerate still reads 255.
			keypad.SetDeviceUID(0, 300);
			Assert.Equal(new byte[] { 0, 0xBD, 255 }, Keypad.Last(unit, 3));
			Assert.Equal(255, keypad.ConnectedDevices[0].UnitID);
			keypad.Enumerate();
			Assert.Equal(255, keypad.ConnectedDevices[0].UnitID);

			// In both cases here the byte sent is the requested PID minus 0x426. 0x441 is outside
			// the family and nothing is written.
			keypad.ChangePID(0, 0x428);
			Assert.Equal(new byte[] { 0, 0xCC, 2 }, Keypad.Last(unit, 3));
			keypad.ChangePID(0, 0x426);
			Assert.Equal(new byte[] { 0, 0xCC, 0 }, Keypad.Last(unit, 3));
			int count = unit.Received.Count;
			keypad.ChangePID(0, 0x441);
			Assert.Equal(count, unit.Received.Count);
			keypad.RebootDevice(0);
			Assert.Equal(new byte[] { 0, 0xEE, 0 }, Keypad.Last(unit, 3));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void EmulationSendsKeyboardMouseAndJoystickReports()
	{
		PIEDevice unit = PIEDevice.Plug(0x428, 0, 1, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		try
		{
			// The eight modifier flags fill bits 0 to 7 of byte 2 in order, so flags three to six
			// give 0x04+0x08+0x10+0x20 = 0x3C. Byte 3 stays 0 and the six key codes follow.
			keypad.SendKeystrokes(0, false, false, true, true, true, true, false, false, 0x1E, 0, 0, 0, 0, 0x28);
			Assert.Equal(new byte[] { 0, 0xC9, 0x3C, 0, 0x1E, 0, 0, 0, 0, 0x28 }, Keypad.Last(unit, 10));
			// The five mouse flags fill bits 0 to 4, so the fifth alone gives 0x10. The two
			// movements follow, then a zero byte, then the last argument in byte 6.
			keypad.SendMouse(0, false, false, false, false, true, 1, 2, 3);
			Assert.Equal(new byte[] { 0, 0xCB, 0x10, 1, 2, 0, 3 }, Keypad.Last(unit, 7));
			bool[] buttons = new bool[32];
			buttons[1] = buttons[14] = buttons[20] = buttons[27] = true;
			// Button n sets bit n%8 of byte 7+n/8. So 1 gives 0x02 in byte 7, 14 gives 0x40 in
			// byte 8, 20 gives 0x10 in byte 9 and 27 gives 0x08 in byte 10. The last argument
			// lands in byte 12.
			keypad.SendJoystick(0, 0x80, 0xFF, 0x7F, 0, 0x80, 0x0F, buttons);
			Assert.Equal(new byte[] { 0, 0xCA, 0x00, 0x80, 0, 0x7F, 0xFF, 0x02, 0x40, 0x10, 0x08, 0, 0x0F }, Keypad.Last(unit, 13));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void DisabledRaisesNothingUntilEnabledAgain()
	{
		PIEDevice unit = PIEDevice.Plug(0x426, 0, 1, 10);
		Xk12Jog_ keypad = new Xk12Jog_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		keypad.ButtonChange += changes.Add;
		try
		{
			// While the component is disabled, the pumped press raises no event.
			keypad.Enabled = false;
			unit.Input(0, 0, 0, 0x01);
			Keypad.Pump();
			Assert.Empty(changes);
			keypad.Enabled = true;
			// 0x03 holds bits 0x01 and 0x02. Contains checks only the 0x02 press, leaving open
			// what the 0x01 key raises after re-enabling.
			unit.Input(0, 0, 0, 0x03);
			Keypad.Pump();
			Assert.Contains(changes, e => e.CID == 1002 && e.PressState);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}
}
