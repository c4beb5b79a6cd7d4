/*
 * Defines four plain event-argument classes that carry device data to event handlers, with no
 * logic of their own. Each class holds the same identifying fields: PID, OEMVersionID, UID,
 * PIEHandle and ProductString. Three of them also carry a payload: button states, an analog value,
 * or raw data. Those three take Alt, Control and Shift flags through their constructor. The plug
 * class carries only the identifying fields.
 */
namespace XkGEN {
  using System;
  using System.Windows.Forms;
  using PIEHid32Net;

  /// <summary>
  /// Carries one button event: identity, PressState, TimeStamp, GeneratedData, and both
  /// ButtonStates and RawData arrays.
  /// </summary>
  public class XKeyEventArgs : System.EventArgs {
    public int PID { get; set; }
    public int OEMVersionID { get; set; }
    public int UID { get; set; }
    public int CID { get; set; }
    public int PIEHandle { get; set; }
    public bool PressState { get; set; }
    public bool GeneratedData { get; set; }
    public long TimeStamp { get; set; }
    public string ProductString { get; set; }
    public int[] ButtonStates { get; set; }
    public int[] RawData { get; set; }
    /// <summary>
    /// The private setters mean Alt, Control and Shift can only be set by the constructor, so they
    /// stay fixed for the object's lifetime.
    /// </summary>
    public bool Alt { get; private set; }
    public bool Control { get; private set; }
    public bool Shift { get; private set; }

    public XKeyEventArgs(bool Alt, bool Control, bool Shift) {
      this.Alt = Alt;
      this.Control = Control;
      this.Shift = Shift;
    }
  }

  /// <summary>
  /// Has no modifier flags and no explicit constructor, so callers build it with the implicit
  /// parameterless one.
  /// </summary>
  public class XKeyPlugEventArgs : System.EventArgs {
    public int PID { get; set; }
    public int OEMVersionID { get; set; }
    public int UID { get; set; }
    public int PIEHandle { get; set; }
    public string ProductString { get; set; }
  }

  public class XKeyAnalogArgs : System.EventArgs {
    public int PID { get; set; }
    public int OEMVersionID { get; set; }
    public int UID { get; set; }
    public string ProductString { get; set; }
    public int PIEHandle { get; set; }
    public bool GeneratedData { get; set; }
    public long TimeStamp { get; set; }
    /// <summary>
    /// Nothing here checks the range of AnalogVal or AnalogByte.
    /// </summary>
    public int AnalogVal { get; set; }
    public int AnalogByte { get; set; }
    public int[] RawData { get; set; }
    public bool Alt { get; private set; }
    public bool Control { get; private set; }
    public bool Shift { get; private set; }

    public XKeyAnalogArgs(bool Alt, bool Control, bool Shift) {
      this.Alt = Alt;
      this.Control = Control;
      this.Shift = Shift;
    }
  }

  /// <summary>
  /// Carries identity, RawData and modifier flags, with no TimeStamp or GeneratedData, unlike the
  /// button and analog classes.
  /// </summary>
  public class XKeyRawDataArgs : System.EventArgs {
    public int PID { get; set; }
    public int OEMVersionID { get; set; }
    public int UID { get; set; }
    public string ProductString { get; set; }
    public int PIEHandle { get; set; }
    public int[] RawData { get; set; }
    public bool Alt { get; private set; }
    public bool Control { get; private set; }
    public bool Shift { get; private set; }

    public XKeyRawDataArgs(bool Alt, bool Control, bool Shift) {
      this.Alt = Alt;
      this.Control = Control;
      this.Shift = Shift;
    }
  }
}
