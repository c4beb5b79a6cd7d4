using System;

namespace XK_128 {
    /// <summary>
    /// Arguments used for recieving information from an XKey Event 
    /// </summary>
    public class XKeyEventArgs : EventArgs {
        /// <summary>
        /// Stores the Product ID (PID) of the XK 128.
        /// </summary>
        public int PID { get; set; }
        /// <summary>
        /// Stores the OEM Version ID of the XK 128. 
        /// </summary>
        public int OEMVersionID { get; set; }
        /// <summary>
        /// Stores the unit ID of the associated XK-128 device.
        /// </summary>
        public int UID { get; set; }
        /// <summary>
        /// Stores the Control ID of the XK-128.
        /// </summary>
        public int CID { get; set; }
        /// <summary>
        /// A unique ID assigned to the plugged in XK-128. Use this value to identity which XK 128 the data is from
        /// </summary>
        public int PIEHandle { get; set; }
        /// <summary>
        /// The state of the button, e.g. pressed or released.
        /// </summary>
        public bool PressState { get; set; }
        /// <summary>
        /// A value indicating if the button state was generated rather than read from the device.
        /// </summary>
        public bool GeneratedData { get; set; }
        /// <summary>
        /// A time stamp for the button state
        /// </summary>
        public long TimeStamp { get; set; }
        /// <summary>
        /// An array of values that can be used to determine the state of all buttons. 
        /// </summary>
        public int[] ButtonStates { get; set; }
        /// <summary>
        /// Indicates if the ALT key was down when the button was pressed.
        /// </summary>
        public bool Alt { get; private set; }
        /// <summary>
        /// Indicates if the CTRL key was down when the button was pressed.
        /// </summary>
        public bool Control { get; private set; }
        /// <summary>
        /// Indicates if the SHIFT key was down when the button was pressed.
        /// </summary>
        public bool Shift { get; private set; }
        /// <summary>
        /// The XKeyEventArgs constructor.
        /// </summary>
        /// <param name="Alt">Indicates if the ALT key was down when the button was pressed.</param>
        /// <param name="Control">Indicates if the CTRL key was down when the button was pressed.</param>
        /// <param name="Shift">Indicates if the SHIFT key was down when the button was pressed.</param>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift) {
            // The parameters share the properties' names, so the this qualifier is what makes each
            // assignment reach the property; without it each parameter would be assigned to itself
            // and Alt, Control and Shift would stay false.
            this.Alt = Alt;
            // These three setters are private, so this constructor is the only place the modifier
            // flags are set. Unlike PID, TimeStamp and the other settable values, they cannot
            // change once the event arguments are built.
            this.Control = Control;
            this.Shift = Shift;
        }
    }

    /// <summary>
    /// Arguments used in the XKeyPlugEvent for extracting information regarding the plug/disconnect event. 
    /// </summary>
    public class XKeyPlugEventArgs : EventArgs {

        /// <summary>
        /// Stores the Product ID (PID) of the XK 128.
        /// </summary>
        public int PID { get; set; }
        /// <summary>
        /// Stores the OEM Version ID of the XK 128. 
        /// </summary>
        public int OEMVersionID { get; set; }
        /// <summary>
        /// Stores the unit ID of the associated XK-128 device.
        /// </summary>
        public int UID { get; set; }
        /// <summary>
        /// Stores the unique Identifier of the XK 128. Use this field to determine which XK 128 generated the data;
        /// there may be multiple XK 128's attached to the  system.
        /// </summary>
        public int PIEHandle { get; set; }
        /// <summary>
        /// The XKeyPlugEventArgs constructor.
        /// </summary>
        public XKeyPlugEventArgs() {
        }
    }

}
