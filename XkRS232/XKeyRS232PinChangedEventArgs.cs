using System;

namespace XkRS232
{
    /// <summary>
    ///  Arguments sent with ClearToSendChanged event
    /// </summary>
    public class XKeyRS232PinChangedEventArgs : EventArgs
    {
        /// <summary>
        /// RTS = False (Request to Send = low), CTS = True (Clear to Send = high)
        /// </summary>
        public bool ClearToSend;
        /// <summary>
        /// Product ID for XKey
        /// </summary>
        public int PID
        {
            get;
            set;
        }
        /// <summary>
        /// Version ID for XKey
        /// </summary>
        public int OEMVersionID
        {
            get;
            set;
        }
        /// <summary>
        /// Unique ID
        /// </summary>
        public int UID
        {
            get;
            set;
        }
        /// <summary>
        /// PIEHandle is the low level connection handle used by the HID 
        /// driver to reference this XKey
        /// </summary>
        public int PIEHandle
        {
            get;
            set;
        }
    }
}
