using System.Collections.Generic;
using PIEHid32Net;
using Xunit;
using Xk16LCD;

public class Xk16LCDTests
{
	[Fact]
	public void DisabledRaisesNothingUntilEnabledAgain()
	{
		PIEDevice unit = PIEDevice.Plug(0x524, 0, 1, 10);
		Xk16LCD_ keypad = new Xk16LCD_();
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
			Assert.Contains(changes, e => e.CID == 1002 && e.PressState);
		}
		finally
		{
			Keypad.Release(keypad, unit);
		}
	}
}
