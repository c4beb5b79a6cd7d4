/*
 * Event data for a key event: the device identifiers, press state and button states can be set
 * freely, while the Alt, Control and Shift flags are fixed by the constructor.
 */
using System;

namespace XkRS232
{
    public class XKeyEventArgs : EventArgs
    {
        public int PID { get; set; }

        public int OEMVersionID { get; set; }

        public int UID { get; set; }

        public int CID { get; set; }

        public int PIEHandle { get; set; }

        public bool PressState { get; set; }

        public bool GeneratedData { get; set; }

        /// <summary>
        /// Stays null until assigned, since the constructor does not create it.
        /// </summary>
        public int[] ButtonStates { get; set; }

        public bool Alt { get; private set; }

        public bool Control { get; private set; }

        public bool Shift { get; private set; }

        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;

            this.Control = Control;

            this.Shift = Shift;
        }
    }
}
