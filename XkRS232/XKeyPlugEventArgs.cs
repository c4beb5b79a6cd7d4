/*
 * Event data holding four settable identifiers, each zero until a caller assigns it.
 */
using System;

namespace XkRS232
{
    public class XKeyPlugEventArgs : EventArgs
    {
        public int PID { get; set; }

        public int OEMVersionID { get; set; }

        public int UID { get; set; }

        public int PIEHandle { get; set; }
    }
}
