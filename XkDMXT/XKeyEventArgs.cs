/*
 * Two event-argument classes carry keyboard device data: one for key reports with lock and
 * modifier states, and one for plug events with only identifying numbers.
 */
using System;
using PIEHid32Net;

namespace XkDMXT
{
    public class XKeyEventArgs:EventArgs
    {
        public int PID { get; set; }//产品ID
        public int OEMVersionID { get; set; }//版本ID
        public int UID { get; set; }//用户ID
        public int CID { get; set; }//客户ID
        public int PIEHandle { get; set; }
        public bool PressState { get; set; }//键是否处于Pressed状态,否则为Released
        public bool GeneratedData { get; set; }
        public bool NumLockState { get; set; }//是否数字小键盘开启
        public bool CapsLockState { get; set; }//是否大小写锁定开启
        public bool ScrollLockState { get; set; }//是否滚动开启
        /// <summary>
        /// This stays null until a caller assigns an array.
        /// </summary>
        public int[] ButtonStates { get; set; }
        public bool Alt { get; private set; }//ALT是否被按下
        public bool Control { get; private set; }//Ctrl是否被按下
        public bool Shift { get; private set; }//Shift是否被按下
        /// <summary>
        /// Alt, Control and Shift can only be set here, so they stay fixed after construction,
        /// while the other properties remain open to change.
        /// </summary>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            this.Alt = Alt;
            this.Control = Control;
            this.Shift = Shift;
        }
    }
    /// <summary>
    /// This carries the same identity fields as XKeyEventArgs except CID, and has no key or lock
    /// state.
    /// </summary>
    public class XKeyPlugEventArgs : EventArgs
    {
        public int PID { get; set; }//产品ID
        public int OEMVersionID { get; set; }//版本ID
        public int UID { get; set; }//用户ID
        public int PIEHandle { get; set; }
    }
}
