using System.Collections.Generic;
using PIEHid32Net;
using Xunit;
using XK16_8_4;

public class Xk16_8_4Tests
{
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
