/*
 * Carries PID, OEMVersionID, UID and PIEHandle as settable properties, with no other state or
 * behaviour.
 */
using System;

namespace Xk12SI
{
    public class XKeyPlugEventArgs : System.EventArgs
    {
        public int PID { get; set; }

        public int OEMVersionID { get; set; }

        public int UID { get; set; }

        public int PIEHandle { get; set; }
    }
}
