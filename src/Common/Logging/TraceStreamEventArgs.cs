/*
 * Carries the bytes of one committed capture, the same array that was added to Captures.
 */
using System;

namespace Common.Logging
{
    public class TraceStreamEventArgs : EventArgs
    {
        public byte[] Capture { get; private set; }

        public TraceStreamEventArgs(byte[] capture)
        {
            this.Capture = capture;
        }
    }
}
