/*
 * Defines two event-argument types: one with modifier-key flags fixed at construction plus
 * settable device and button data, the other with only settable identifiers and no modifier state.
 */
namespace XK_60_80
{
    public class XKeyEventArgs : System.EventArgs
    {
        // This is the constructor for creating a new XKeyEventArgs object
        // Pass in the state of the keys.
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
        }

        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int CID { get; set; }
        public int PIEHandle { get; set; }
        public bool PressState { get; set; }
        public bool GeneratedData { get; set; }
        public long TimeStamp { get; set; }
        /// <summary>
        /// ButtonStates stays null until a caller assigns an array.
        /// </summary>
        public int[] ButtonStates { get; set; }
        /// <summary>
        /// Alt, Control and Shift have private setters, so only the constructor assigns them and
        /// receivers cannot change them afterwards.
        /// </summary>
        public bool Alt { get; private set; }
        public bool Control { get; private set; }
        public bool Shift { get; private set; }
    }

    public class XKeyPlugEventArgs : System.EventArgs
    {
        public XKeyPlugEventArgs() { } //constructor
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int PIEHandle { get; set; }

    }
}
