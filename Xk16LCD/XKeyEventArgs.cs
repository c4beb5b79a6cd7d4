using System;
using System.Windows.Forms;
using PIEHid32Net; 
using System.Timers; 

namespace Xk16LCD
{
    /// <summary>
    /// This is the Event Details Structure in the Generic Events
    /// </summary>
    public class XKeyEventArgs : EventArgs
    {
        /// <summary>
        /// This is the Product ID of the XKey2 Device that was Plugged in.
        /// </summary>
        public int PID { get; set; }
        /// <summary>
        /// This is the OEM Version of the XKey2 Device.
        /// </summary>
        public int OEMVersionID { get; set; }
        /// <summary>
        /// This is the User ID of the XKey2 Device.
        /// </summary>
        public int UID { get; set; }
        /// <summary>
        /// This is the Custom ID of the XKey2 Device.
        /// </summary>
        public int CID { get; set; }
        /// <summary>
        /// This is the PIE Device Index of the connected XKey2 Device. This information is useful for operating the device directly via PIE Calls.
        /// </summary>
        public int PIEHandle { get; set; }
        /// <summary>
        /// External Key Switch Input Status.
        /// </summary>
        public bool PressState { get; set; }
        /// <summary>
        /// This is a BOOL to tell us if the device fetched this event as a result of an Output Report either from Application and or this interface.
        /// </summary>
        public bool GeneratedData { get; set; }
        /// <summary>
        /// Timestamp of the Event
        /// </summary>
        public long TimeStamp { get; set; }
        /// <summary>
        /// This is the NUM_LOCK State of the XKey2 Acting as OEM.
        /// </summary>
        public bool NumLockState { get; set; }
        /// <summary>
        /// This is the CAPS_LOCK State of the XKey2 Acting as OEM.
        /// </summary>
        public bool CapsLockState { get; set; }
        /// <summary>
        /// This is the SCROLL_LOCK State of the XKey2 Acting as OEM.
        /// </summary>
        public bool ScrollLockState { get; set; }
        /// <summary>
        /// This is the Array holding the Backlight Button States of the XKey2 Acting as OEM.
        /// </summary>
        public int[] ButtonStates { get; set; }
        /// <summary>
        /// Indicates whether the ALT key was pressed
        /// </summary>
        public bool Alt { get; private set; }
        /// <summary>
        /// Indicates whether the CTRL key was pressed
        /// </summary>
        public bool Control { get; private set; }
        /// <summary>
        /// Indicates whether the SHIFT key was pressed
        /// </summary>
        public bool Shift { get; private set; }

        /// <summary>
        /// This intiailizes the modifier keys
        /// </summary>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            // The parameters share the property names, so the this. prefix is required. Without
            // it, Alt = Alt would assign the parameter to itself and the property would stay
            // false.
            this.Alt = Alt;
            // Alt, Control and Shift have private setters, so this constructor is the only place
            // they are set. The modifier state is fixed when the event is created, while every
            // other property can still be changed by the code that raises or handles the event.
            this.Control = Control;
            // Nothing else is set here. ButtonStates stays null until a caller assigns it, so
            // handlers must check for null before indexing it. The other values stay at zero or
            // false unless they are filled in.
            this.Shift = Shift;
        }


    }

    /// <summary>
    /// This is the Event Strucuture when a device is plugged in.
    /// </summary>
    public class XKeyPlugEventArgs : EventArgs
    {

        /// <summary>
        /// This is the Product ID of the XKey2 Device
        /// </summary>
        public int PID { get; set; }
        /// <summary> 
        /// This is the OEM Version of the XKey2 Device. It is a combination of Major and Minor OEM Versions.
        /// </summary>
        public int OEMVersionID { get; set; }
        /// <summary>
        /// This is the UID for the OEM Device.
        /// </summary>
        public int UID { get; set; }
        /// <summary>
        /// This is the PIE Device Index for the OEM Device.
        /// </summary>
        public int PIEHandle { get; set; }

    }



}
