/*
 * Holds a device's identifying numbers and handle as settable properties; the empty constructor
 * leaves them zero until the caller assigns them.
 */
using System;
using PIEHid32Net;

namespace Xk3SI
{
    public class XKeyPlugEventArgs : EventArgs
    {
        #region Properties
        public int PID { get; set; }
        public int OEMVersionID { get; set; }
        public int UID { get; set; }
        public int PIEHandle { get; set; }
        #endregion 
        #region Constructors
        public XKeyPlugEventArgs()
        {
        }
        #endregion
    }
}
