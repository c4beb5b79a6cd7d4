/*
 * Checks the Xk16LCD_ component the same way: units are plugged through PIEDevice, input is queued
 * with Input and read during Keypad.Pump, and output is checked byte by byte in unit.Received.
 * Besides keys, lights and emulation, it covers the OEM version filter, the device lock flag and
 * the security key. It also covers the LCD row text and the media, power and KVM commands. Each
 * test pulls its units out in finally, because PIEDevice keeps plugged units in a static list that
 * the next test would otherwise enumerate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PIEHid32Net;
using Xunit;
using Xk16LCD;

public class Xk16LCDTests
{
	[Fact]
	public void ListsTheUnitsOfItsFamily()
	{
		// Plug's version argument becomes OEMVersion 7.
		PIEDevice unit = PIEDevice.Plug(0x52A, 7, 3, 10);
		// 1049 is a product ID outside this family, so it must not be listed.
		PIEDevice other = PIEDevice.Plug(1049, 0, 4, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			Assert.Single(keypad.ConnectedDevices);
			Assert.Equal(0x52A, keypad.ConnectedDevices[0].Pid);
			Assert.Equal(3, keypad.ConnectedDevices[0].UnitID);
			Assert.Equal(10, keypad.ConnectedDevices[0].FirmwareVersion);
			Assert.Equal(7, keypad.ConnectedDevices[0].OEMVersion);
			Assert.False(keypad.ConnectedDevices[0].IsDeviceLock);
			// Once a key is stored, the unit's 0xD6 answer ends in 0xF0 instead of 0x00. The list
			// shows the lock only after a new Enumerate.
			keypad.SetSecurityKey(0, 1, 2, 3, 4);
			keypad.Enumerate();
			Assert.True(keypad.ConnectedDevices[0].IsDeviceLock);
		}
		finally
		{
			Keypad.Release(keypad, unit, other);
		}
	}

	[Fact]
	public void TargetsKeepOnlyTheMatchingUnits()
	{
		PIEDevice first = PIEDevice.Plug(0x524, 0, 1, 10);
		PIEDevice second = PIEDevice.Plug(0x527, 5, 2, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			Assert.Equal(2, keypad.ConnectedDevices.Length);
			keypad.TargetProductID = 0x527;
			Assert.Equal(2, Assert.Single(keypad.ConnectedDevices).UnitID);
			// 0x52B is refused and the property reads back -1.
			keypad.TargetProductID = 0x52B;
			Assert.Equal(-1, keypad.TargetProductID);
			keypad.TargetUnitID = 1;
			Assert.Equal(0x524, Assert.Single(keypad.ConnectedDevices).Pid);
			// -1 clears the unit filter so the OEM version filter acts alone. Version 5 belongs
			// only to 0x527, and version 9 to no unit, which leaves the list null.
			keypad.TargetUnitID = -1;
			keypad.TargetOEMVersionID = 5;
			Assert.Equal(0x527, Assert.Single(keypad.ConnectedDevices).Pid);
			keypad.TargetOEMVersionID = 9;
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
		PIEDevice unit = PIEDevice.Plug(0x525, 0, 5, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		keypad.ButtonChange += changes.Add;
		// A full-length report with byte 3 bit 0x02 pressed, byte 7 set to 0x05 and the timestamp
		// in bytes 32 to 35.
		byte[] press = new byte[36];
		press[3] = 0x02;
		press[7] = 0x05;
		press[32] = 0x80;
		press[33] = 0x01;
		press[34] = 0x02;
		press[35] = 0x03;
		try
		{
			unit.Input(press);
			unit.Input(0, 0, 0, 0x00);
			unit.Input(0, 0, 0, 0, 0, 0, 0x08);
			unit.Input(0, 0, 0);
			unit.Input(0, 0, 0x01);
			unit.Input(0, 0, 0x00);
			Keypad.Pump();
			// Byte 3 bit 0x02 maps to CID 1002, byte 6 bit 0x08 to 1016 and byte 2 bit 0x01 to
			// 1017.
			Assert.Equal(new[] { 1002, 1002, 1016, 1016, 1017, 1017 }, changes.ConvertAll(e => e.CID));
			Assert.Equal(new[] { true, false, true, false, true, false }, changes.ConvertAll(e => e.PressState));
			Assert.Equal(5, changes[0].UID);
			Assert.Equal(0x80010203L, changes[0].TimeStamp);
			// With byte 7 at 0x05, NumLock and ScrollLock read true and CapsLock reads false.
			Assert.True(changes[0].NumLockState);
			Assert.False(changes[0].CapsLockState);
			Assert.True(changes[0].ScrollLockState);
			Assert.Equal(1, changes[0].ButtonStates[1]);
			Assert.Equal(3, changes[1].ButtonStates[1]);
			// The key reads 1 on press and 3 on release, and the byte 2 key sits at index 17.
			Assert.Equal(1, changes[4].ButtonStates[17]);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void GenerateReportRaisesGenerateReportData()
	{
		PIEDevice unit = PIEDevice.Plug(0x524, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		List<XKeyEventArgs> generated = new List<XKeyEventArgs>();
		keypad.GenerateReportData += generated.Add;
		try
		{
			unit.Input(0, 0, 0, 0x01);
			Keypad.Pump();
			// Subscribed after the first pump, so the earlier press is not counted.
			keypad.ButtonChange += changes.Add;
			// The unit answers 0xB1 with its last input and bit 0x02 of byte 2 set. The held key
			// then reads state 2 and no ButtonChange is raised.
			keypad.GenerateReport(0);
			Keypad.Pump();
			XKeyEventArgs report = Assert.Single(generated);
			Assert.True(report.GeneratedData);
			Assert.Equal(2, report.ButtonStates[0]);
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
		Xk16LCD_ keypad = new Xk16LCD_(form);
		List<XKeyPlugEventArgs> plugs = new List<XKeyPlugEventArgs>();
		List<XKeyPlugEventArgs> unplugs = new List<XKeyPlugEventArgs>();
		keypad.DevicePlug += plugs.Add;
		keypad.DeviceUnplug += unplugs.Add;
		form.Show();
		Keypad.Pump();
		// Plugged after the form is shown, so the arrival message reaches a live window.
		PIEDevice unit = PIEDevice.Plug(0x529, 0, 6, 10);
		try
		{
			Keypad.Pump();
			XKeyPlugEventArgs plug = Assert.Single(plugs);
			Assert.Equal(0x529, plug.PID);
			Assert.Equal(6, plug.UID);
			Assert.Equal(6, Assert.Single(keypad.ConnectedDevices).UnitID);
			unit.Unplug();
			Keypad.Pump();
			Assert.Equal(6, Assert.Single(unplugs).UID);
			Assert.Empty(keypad.ConnectedDevices);
		}
		finally
		{
			form.Dispose();
			Keypad.Release(keypad);
		}
	}

	[Fact]
	public void LightsSendTheirReports()
	{
		PIEDevice unit = PIEDevice.Plug(0x524, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			keypad.SetRedIndicator(0, 0);
			Assert.Equal(new byte[] { 0, 0xB3, 7, 0 }, Keypad.Last(unit, 4));
			keypad.SetGreenIndicator(0, 2);
			Assert.Equal(new byte[] { 0, 0xB3, 6, 2 }, Keypad.Last(unit, 4));
			// Key 5 with third argument 1 goes out as 20.
			keypad.SetBacklightLED(0, 5, 1, 1);
			Assert.Equal(new byte[] { 0, 0xB5, 20, 1 }, Keypad.Last(unit, 4));
			// 256 arrives as 0, because only its low byte is kept.
			keypad.SetBacklightIntensity(0, 256, 7);
			Assert.Equal(new byte[] { 0, 0xBB, 0, 7 }, Keypad.Last(unit, 4));
			keypad.SetFlashFrequency(0, 0);
			Assert.Equal(new byte[] { 0, 0xB4, 0 }, Keypad.Last(unit, 3));
			keypad.SaveBacklightState(0);
			Assert.Equal(new byte[] { 0, 0xC7, 1 }, Keypad.Last(unit, 3));
			// The four booleans fill bits 0 to 3, so true, false, true, true gives 1+4+8 = 0x0D.
			keypad.SetRowsOfBacklights(0, 0, true, false, true, true);
			Assert.Equal(new byte[] { 0, 0xB6, 0, 0x0D }, Keypad.Last(unit, 4));
			keypad.ToggleBacklights(0);
			Assert.Equal(new byte[] { 0, 0xB8, 0 }, Keypad.Last(unit, 3));
			keypad.SetAllBlue(0, false);
			Assert.Equal(new byte[] { 0, 0xB6, 0, 0 }, Keypad.Last(unit, 4));
			keypad.SetAllRed(0, true);
			Assert.Equal(new byte[] { 0, 0xB6, 1, 0xFF }, Keypad.Last(unit, 4));

			int count = unit.Received.Count;
			// Key 17, key 0, state 5, and device index 1 when only index 0 exists are each refused
			// without a write.
			keypad.SetBacklightLED(0, 17, 0, 1);
			keypad.SetBacklightLED(0, 0, 1, 1);
			keypad.SetBacklightLED(0, 1, 0, 5);
			keypad.SetGreenIndicator(1, 1);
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
		PIEDevice unit = PIEDevice.Plug(0x526, 0, 2, 6);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			keypad.SetDeviceUID(0, 9);
			Assert.Equal(new byte[] { 0, 0xBD, 9 }, Keypad.Last(unit, 3));
			Assert.Equal(9, keypad.ConnectedDevices[0].UnitID);

			// 70000 is above 65535 and goes out as 0xFF 0xFF rather than as its low bits. The true
			// argument adds a 0xEE report after it, so the version report is second to last.
			keypad.SetOEMVersionID(0, 70000, true);
			Assert.Equal(new byte[] { 0, 0xC3, 0xFF, 0xFF }, unit.Received[unit.Received.Count - 2].Take(4).ToArray());
			Assert.Equal(new byte[] { 0, 0xEE, 0, 0 }, Keypad.Last(unit, 4));
			Assert.Equal(65535, keypad.ConnectedDevices[0].OEMVersion);

			// The unit stored 0xFF + 256 * 0xFF = 65535 from its 0xC3 report, so Enumerate reads
			// the same values back.
			keypad.Enumerate();
			Assert.Equal(9, keypad.ConnectedDevices[0].UnitID);
			Assert.Equal(65535, keypad.ConnectedDevices[0].OEMVersion);

			// 0x527 minus 0x524 gives the 3 sent. 0x523 is outside the family and writes nothing.
			keypad.ChangePID(0, 0x527);
			Assert.Equal(new byte[] { 0, 0xCC, 3 }, Keypad.Last(unit, 3));
			int count = unit.Received.Count;
			keypad.ChangePID(0, 0x523);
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
	public void SecurityKeyMatchesOnlyTheStoredKey()
	{
		PIEDevice unit = PIEDevice.Plug(0x528, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			// With no key stored, the check fails.
			Assert.False(keypad.GetSecurityKey(0, 9, 8, 7, 6));
			keypad.SetSecurityKey(0, 9, 8, 7, 6);
			Assert.Equal(new byte[] { 0, 0xC0, 9, 8, 7, 6 }, Keypad.Last(unit, 6));
			// Only the exact stored key passes, and changing the last byte fails.
			Assert.True(keypad.GetSecurityKey(0, 9, 8, 7, 6));
			Assert.False(keypad.GetSecurityKey(0, 9, 8, 7, 7));

			int count = unit.Received.Count;
			// Key bytes 0 and 255 are refused with an "Out Of Range" box and no write.
			// ClosesWarningBox closes the box from a Forms timer so that the modal call returns.
			Assert.True(Keypad.ClosesWarningBox(() => keypad.SetSecurityKey(0, 1, 0, 3, 4)));
			Assert.True(Keypad.ClosesWarningBox(() => keypad.SetSecurityKey(0, 1, 2, 255, 4)));
			Assert.Equal(count, unit.Received.Count);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void EmulationSendsKeyboardMouseAndJoystickReports()
	{
		PIEDevice unit = PIEDevice.Plug(0x52A, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			// The four leading flags give 0x0F, and the key codes 4 and 5 follow the zero in byte
			// 3.
			keypad.SendKeystrokes(0, true, true, true, true, false, false, false, false, 0x04, 0x05, 0, 0, 0, 0);
			Assert.Equal(new byte[] { 0, 0xC9, 0x0F, 0, 4, 5, 0, 0, 0, 0 }, Keypad.Last(unit, 10));
			// The two leading flags give 0x03. Byte 5 is 0, and the last argument 0xFF sits in
			// byte 6.
			keypad.SendMouse(0, true, true, false, false, false, 0xFB, 5, 0xFF);
			Assert.Equal(new byte[] { 0, 0xCB, 0x03, 0xFB, 5, 0, 0xFF }, Keypad.Last(unit, 7));
			bool[] buttons = new bool[32];
			buttons[10] = buttons[16] = true;
			// Button 10 sets bit 2 of byte 8 (0x04) and button 16 sets bit 0 of byte 9 (0x01), by
			// bit n%8 of byte 7+n/8. The last argument lands in byte 12.
			keypad.SendJoystick(0, 0xFF, 0x80, 0, 0, 0, 1, buttons);
			Assert.Equal(new byte[] { 0, 0xCA, 0x7F, 0xFF, 0x7F, 0x7F, 0x7F, 0, 0x04, 0x01, 0, 0, 1 }, Keypad.Last(unit, 13));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void LcdRowCarriesRowBacklightAndPaddedText()
	{
		PIEDevice unit = PIEDevice.Plug(0x524, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			// Byte 2 is the row and byte 3 the backlight. Text starts at byte 4 and is padded with
			// spaces to 16 positions ending at byte 19, and byte 20 stays zero.
			keypad.SetLCDRow(0, 2, 1, "Hi");
			byte[] expected = Enumerable.Repeat((byte)' ', 20).ToArray();
			expected[0] = 0;
			expected[1] = 0xCE;
			expected[2] = 2;
			expected[3] = 1;
			expected[4] = (byte)'H';
			expected[5] = (byte)'i';
			Assert.Equal(expected, Keypad.Last(unit, 20));
			Assert.Equal(0, unit.Received[unit.Received.Count - 1][20]);

			// Only the 16 display positions take text; the rest of a longer message is dropped.
			keypad.SetLCDRow(0, 1, 1, "0123456789ABCDEFGHIJ");
			Assert.Equal(Encoding.ASCII.GetBytes("0123456789ABCDEF"), Keypad.Last(unit, 20).Skip(4).ToArray());
			Assert.Equal(0, unit.Received[unit.Received.Count - 1][20]);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void MediaKeysPowerAndKvmModeSendTheirCodes()
	{
		PIEDevice unit = PIEDevice.Plug(0x527, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
		try
		{
			// Both strings are read as hex, one with a 0x prefix and one with surrounding spaces.
			// The second string lands in byte 2 and the first in byte 3.
			keypad.SendMultimedia(0, "0x02", " E9 ");
			Assert.Equal(new byte[] { 0, 0xE1, 0xE9, 0x02 }, Keypad.Last(unit, 4));
			// Lower case is read as hex too.
			Assert.Equal((byte)0xCD, Xk16LCD_.HexToBin("cd"));
			keypad.SendMultimediaPower(0, 0x82);
			Assert.Equal(new byte[] { 0, 0xE2, 0x82 }, Keypad.Last(unit, 3));
			// true sends 7 in byte 2 and false sends 0.
			keypad.SetKVMRebootMode(0, true);
			Assert.Equal(new byte[] { 0, 0xC4, 7 }, Keypad.Last(unit, 3));
			keypad.SetKVMRebootMode(0, false);
			Assert.Equal(new byte[] { 0, 0xC4, 0 }, Keypad.Last(unit, 3));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void DisabledRaisesNothingUntilEnabledAgain()
	{
		PIEDevice unit = PIEDevice.Plug(0x524, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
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
			// Contains checks only the 0x02 press in 0x03, leaving open what the 0x01 key raises
			// after re-enabling.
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
