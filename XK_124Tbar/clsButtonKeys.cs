/*
 * Defines three event-argument types that carry identifying integers and state to event handlers:
 * one with a per-button state array, one with two integer T-bar readings, and one with only
 * identifiers. Every property except the modifier flags is publicly settable, so a sender creates
 * an instance and then fills in the rest.
 */
using System;

namespace XK_124Tbar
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
        /// Stays null unless the sender assigns it, and no length is enforced.
        /// </summary>
        public int[] ButtonStates { get; set; }

        /// <summary>
        /// These flags have private setters, so only the constructor can set them and they cannot
        /// change afterwards.
        /// </summary>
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

    public class XKeyTbarArgs : EventArgs
    {
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int PIEHandle { get; set; }
        public bool GeneratedData { get; set; }

        /// <summary>
        /// The two readings are set separately, and nothing here derives one from the other.
        /// </summary>
        public int Tbar { get; set; }
        public int TbarRaw { get; set; }

        public bool Alt { get; private set; }
        public bool Control { get; private set; }
        public bool Shift { get; private set; }

        public XKeyTbarArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
        }
    }

    public class XKeyPlugEventArgs : EventArgs
    {
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int PIEHandle { get; set; }

        /// <summary>
        /// There are no modifier flags here, and every identifier stays zero until it is assigned.
        /// </summary>
        public XKeyPlugEventArgs()
        { }
    }
}
