/*
 * Carries the data for a key event. Device identifiers, press and lock states, button states and a
 * timestamp are set through public setters after construction. The Alt, Control and Shift flags
 * are fixed by the constructor.
 */
using System;

namespace Xk12SI
{
    public class XKeyEventArgs : System.EventArgs
    {
        #region Public Properties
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

        public bool ScrollLockState { get; set; }

        /// <summary>
        /// Stores whatever array is assigned, including null; no length or contents are checked
        /// here.
        /// </summary>
        public int[] ButtonStates { get; set; }
        #endregion

        #region Modifier keys
        public bool Alt { get; private set; }

        public bool Control { get; private set; }

        public bool Shift { get; private set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            // The parameters share the property names, so "this." is required to assign the
            // properties rather than the parameters themselves.
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
        }
        #endregion

    }
}
