/*
 * Event data pairing a received byte count, the bytes and a string form with four identifiers; the
 * array and string start null.
 */
using System;

namespace XkRS232
{
    public class XKeyRS232EventArgs : EventArgs
    {
        public int PID { get; set; }

        public int OEMVersionID { get; set; }

        public int UID { get; set; }

        public int PIEHandle { get; set; }

        public int NumberOfBytesReceived { get; set; }

        public byte[] BytesReceived { get; set; }

        public string AsciiReceived { get; set; }
    }
}
