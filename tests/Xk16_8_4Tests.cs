using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PIEHid32Net;
using Xunit;
using XK16_8_4;

public class Xk16_8_4Tests
{
	[Fact]
	public void ListsTheUnitsOfItsFamily()
	{
		PIEDevice unit = PIEDevice.Plug(1049, 7, 3, 10);
		PIEDevice unopened = PIEDevice.Plug(1050, 0, 4, 10);
		PIEDevice other = PIEDevice.Plug(0x441, 0, 5, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			Assert.Single(keypad.ConnectedDevices);
			Assert.Equal(1049, keypad.ConnectedDevices[0].Pid);
			Assert.Equal(3, keypad.ConnectedDevices[0].UnitID);
			Assert.Equal(10, keypad.ConnectedDevices[0].FirmwareVersion);
			Assert.Equal(7, keypad.ConnectedDevices[0].OEMVersion);
			Assert.False(keypad.ConnectedDevices[0].IsDeviceLock);
			keypad.SetSecurityKey(0, 1, 2, 3, 4);
			keypad.Enumerate();
			Assert.True(keypad.ConnectedDevices[0].IsDeviceLock);
		}
		finally
		{
			Keypad.Release(keypad, unit, unopened, other);
		}
	}

	[Fact]
	public void TargetsKeepOnlyTheMatchingUnits()
	{
		PIEDevice first = PIEDevice.Plug(1127, 0, 1, 10);
		PIEDevice second = PIEDevice.Plug(1132, 5, 2, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			Assert.Equal(2, keypad.ConnectedDevices.Length);
			keypad.TargetProductID = 1132;
			Assert.Equal(2, Assert.Single(keypad.ConnectedDevices).UnitID);
			keypad.TargetProductID = 1050;
			Assert.Equal(-1, keypad.TargetProductID);
			keypad.TargetUnitID = 1;
			Assert.Equal(1127, Assert.Single(keypad.ConnectedDevices).Pid);
			keypad.TargetUnitID = -1;
			keypad.TargetOEMVersionID = 5;
			Assert.Equal(1132, Assert.Single(keypad.ConnectedDevices).Pid);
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
		PIEDevice unit = PIEDevice.Plug(1129, 0, 5, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		keypad.ButtonChange += changes.Add;
		try
		{
			unit.Input(0, 0, 0, 0x02, 0, 0, 0, 0x80, 0x01, 0x02, 0x03);
			unit.Input(0, 0, 0, 0x00);
			unit.Input(0, 0, 0, 0, 0, 0, 0x08);
			unit.Input(0, 0, 0);
			unit.Input(0, 0, 0x01);
			unit.Input(0, 0, 0x00);
			Keypad.Pump();
			Assert.Equal(new[] { 1005, 1005, 1016, 1016, 1017, 1017 }, changes.ConvertAll(e => e.CID));
			Assert.Equal(new[] { true, false, true, false, true, false }, changes.ConvertAll(e => e.PressState));
			Assert.Equal(5, changes[0].UID);
			Assert.Equal(0x80010203L, changes[0].TimeStamp);
			Assert.Equal(1, changes[0].ButtonStates[4]);
			Assert.Equal(3, changes[1].ButtonStates[4]);
			Assert.Equal(1, changes[4].ButtonStates[16]);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void GenerateReportRaisesGenerateReportData()
	{
		PIEDevice unit = PIEDevice.Plug(1049, 0, 1, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		List<XKeyEventArgs> generated = new List<XKeyEventArgs>();
		keypad.GenerateReportData += generated.Add;
		try
		{
			unit.Input(0, 0, 0, 0, 0x01);
			Keypad.Pump();
			keypad.ButtonChange += changes.Add;
			keypad.GenerateReport(0);
			Keypad.Pump();
			XKeyEventArgs report = Assert.Single(generated);
			Assert.True(report.GeneratedData);
			Assert.Equal(2, report.ButtonStates[1]);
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
		Xk16_8_4_ keypad = new Xk16_8_4_(form);
		List<XKeyPlugEventArgs> plugs = new List<XKeyPlugEventArgs>();
		List<XKeyPlugEventArgs> unplugs = new List<XKeyPlugEventArgs>();
		keypad.DevicePlug += plugs.Add;
		keypad.DeviceUnplug += unplugs.Add;
		form.Show();
		Keypad.Pump();
		PIEDevice unit = PIEDevice.Plug(1130, 0, 6, 10);
		try
		{
			Keypad.Pump();
			XKeyPlugEventArgs plug = Assert.Single(plugs);
			Assert.Equal(1130, plug.PID);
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
		PIEDevice unit = PIEDevice.Plug(1049, 0, 1, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			keypad.SetRedIndicator(0, 2);
			Assert.Equal(new byte[] { 0, 0xB3, 7, 2 }, Keypad.Last(unit, 4));
			keypad.SetGreenIndicator(0, 1);
			Assert.Equal(new byte[] { 0, 0xB3, 6, 1 }, Keypad.Last(unit, 4));
			keypad.SetBacklightLED(0, 7, 2);
			Assert.Equal(new byte[] { 0, 0xB5, 8, 2 }, Keypad.Last(unit, 4));
			keypad.SetBacklightIntensity(0, 20);
			Assert.Equal(new byte[] { 0, 0xBB, 20 }, Keypad.Last(unit, 3));
			keypad.SetFlashFrequency(0, 2);
			Assert.Equal(new byte[] { 0, 0xB4, 2 }, Keypad.Last(unit, 3));
			keypad.SaveBacklightState(0);
			Assert.Equal(new byte[] { 0, 0xC7, 1 }, Keypad.Last(unit, 3));
			keypad.ToggleBacklights(0);
			Assert.Equal(new byte[] { 0, 0xB8, 0 }, Keypad.Last(unit, 3));
			keypad.SetAllBlue(0, true);
			Assert.Equal(new byte[] { 0, 0xB6, 0, 0xFF }, Keypad.Last(unit, 4));

			int count = unit.Received.Count;
			keypad.SetBacklightLED(0, 17, 1);
			keypad.SetBacklightLED(0, 0, 1);
			keypad.SetBacklightLED(0, 1, 3);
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
		PIEDevice old = PIEDevice.Plug(1049, 0, 1, 5);
		PIEDevice unit = PIEDevice.Plug(1051, 0, 2, 6);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			keypad.SetDeviceUID(1, 9);
			Assert.Equal(new byte[] { 0, 0xBD, 9 }, Keypad.Last(unit, 3));
			Assert.Equal(9, keypad.ConnectedDevices[1].UnitID);

			int count = old.Received.Count;
			keypad.SetOEMVersionID(0, 0x1234, true);
			Assert.Equal(count, old.Received.Count);
			keypad.SetOEMVersionID(1, 0x1234, true);
			Assert.Equal(new byte[] { 0, 0xC3, 0x34, 0x12 }, unit.Received[unit.Received.Count - 2].Take(4).ToArray());
			Assert.Equal(new byte[] { 0, 0xEE, 0 }, Keypad.Last(unit, 3));
			Assert.Equal(0x1234, keypad.ConnectedDevices[1].OEMVersion);

			keypad.Enumerate();
			Assert.Equal(9, keypad.ConnectedDevices[1].UnitID);
			Assert.Equal(0x1234, keypad.ConnectedDevices[1].OEMVersion);

			keypad.ChangePID(1, 1129);
			Assert.Equal(new byte[] { 0, 0xCC, 2 }, Keypad.Last(unit, 3));
			keypad.ChangePID(1, 1127);
			Assert.Equal(new byte[] { 0, 0xCC, 0 }, Keypad.Last(unit, 3));
			count = unit.Received.Count;
			keypad.ChangePID(1, 1050);
			Assert.Equal(count, unit.Received.Count);
			keypad.RebootDevice(1);
			Assert.Equal(new byte[] { 0, 0xEE, 0, 0 }, Keypad.Last(unit, 4));
		}
		finally
		{
			Keypad.Release(keypad, old, unit);
		}
	}

	[Fact]
	public void SecurityKeyMatchesOnlyTheStoredKey()
	{
		PIEDevice unit = PIEDevice.Plug(1049, 0, 1, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			Assert.False(keypad.GetSecurityKey(0, 1, 2, 3, 4));
			keypad.SetSecurityKey(0, 1, 2, 3, 4);
			Assert.Equal(new byte[] { 0, 0xC0, 1, 2, 3, 4 }, Keypad.Last(unit, 6));
			Assert.True(keypad.GetSecurityKey(0, 1, 2, 3, 4));
			Assert.False(keypad.GetSecurityKey(0, 4, 3, 2, 1));

			int count = unit.Received.Count;
			Assert.True(Keypad.ClosesWarningBox(() => keypad.SetSecurityKey(0, 255, 2, 3, 4)));
			Assert.True(Keypad.ClosesWarningBox(() => keypad.SetSecurityKey(0, 1, 2, 0, 4)));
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
		PIEDevice unit = PIEDevice.Plug(1132, 0, 1, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		try
		{
			keypad.SendKeystrokes(0, false, true, false, false, false, false, true, false, 4, 5, 6, 7, 8, 9);
			Assert.Equal(new byte[] { 0, 0xC9, 0x42, 0, 4, 5, 6, 7, 8, 9 }, Keypad.Last(unit, 10));
			keypad.SendMouse(0, false, true, false, true, false, 5, 0xFB, 0xFF);
			Assert.Equal(new byte[] { 0, 0xCB, 0x0A, 5, 0xFB, 0, 0xFF }, Keypad.Last(unit, 7));
			bool[] buttons = new bool[32];
			buttons[7] = buttons[8] = buttons[23] = buttons[24] = true;
			keypad.SendJoystick(0, 0, 127, 0, 0x81, 127, 8, buttons);
			Assert.Equal(new byte[] { 0, 0xCA, 0x80, 0, 0x7F, 0xFE, 0, 0x80, 0x01, 0x80, 0x01, 0, 8 }, Keypad.Last(unit, 13));
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}

	[Fact]
	public void DisabledRaisesNothingUntilEnabledAgain()
	{
		PIEDevice unit = PIEDevice.Plug(1049, 0, 1, 10);
		Xk16_8_4_ keypad = new Xk16_8_4_();
		List<XKeyEventArgs> changes = new List<XKeyEventArgs>();
		keypad.ButtonChange += changes.Add;
		try
		{
			keypad.Enabled = false;
			unit.Input(0, 0, 0, 0x01);
			Keypad.Pump();
			Assert.Empty(changes);
			keypad.Enabled = true;
			unit.Input(0, 0, 0, 0x03);
			Keypad.Pump();
			Assert.Contains(changes, e => e.CID == 1005 && e.PressState);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}
}
