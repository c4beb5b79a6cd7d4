/*
 * Holds the data passed to handlers for key events and for device plug or unplug events.
 */
using System;

namespace XK16_8_4
{
    #region 快捷键事件参数
    public class XKeyEventArgs : EventArgs
    {
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int CID { get; set; }
        public int PIEHandle { get; set; }
        public bool PressState { get; set; }
        public bool GeneratedData { get; set; }
        public long TimeStamp { get; set; }
        /// <summary>
        /// Stays null unless the raiser assigns it, since no constructor sets it.
        /// </summary>
        public int[] ButtonStates { get; set; }
        public bool Alt { get; private set; }
        public bool Control { get; private set; }
        public bool Shift { get; private set; }
        /// <summary>
        /// Modifier flags can be set only here, so they stay fixed after creation while the other
        /// properties remain writable.
        /// </summary>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
        }
    }
    #endregion

    #region 设备插拔事件参数
    /// <summary>
    /// Same identifiers as XKeyEventArgs minus CID, with no key or modifier data.
    /// </summary>
    public class XKeyPlugEventArgs : EventArgs
    {
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int PIEHandle { get; set; }
    }
    #endregion
}
