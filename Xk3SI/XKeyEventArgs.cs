using System;
using PIEHid32Net;

namespace Xk3SI
{
    /// <summary>
    /// Carries one key event from a keypad; modifier flags are fixed at construction while every
    /// other property is assigned afterwards by the raiser.
    /// </summary>
    public class XKeyEventArgs : EventArgs
    {
        #region Properties
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int CID { get; set; }
        public int PIEHandle { get; set; }
        public bool PressState { get; set; }
        public bool GeneratedData { get; set; }
        public long TimeStamp { get; set; }
        public bool NumLockState { get; set; }
        public bool CapsLockState { get; set; }
        public bool ScrollLockState { get; set;}
        /// <summary>
        /// Holds whatever array is assigned, so it is null until set.
        /// </summary>
        public int[] ButtonStates { get; set; }
        // Boolean to state whether Alt Button is Held down
        public bool Alt { get; private set; }
        // Boolean to state whether Control Button is Held down
        public bool Control { get; private set; }
        // Boolean to state whether Shift Button is Held down
        public bool Shift { get; private set; }       
        #endregion
        #region Constructors
        /// <summary>
        /// Only Alt, Control and Shift are set here; the remaining fields stay at their defaults
        /// until assigned.
        /// </summary>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
            
        }
        #endregion
    }
}
