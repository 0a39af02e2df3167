using System;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// One block transfer of a device file: Length bytes at FileOffset of the file, to or from
    /// Buffer at BufferOffset, or native memory at BufferPtr when that is set.
    /// </summary>
    public class IOParameters
    {
        public byte[] Buffer;
        public int BufferOffset;
        public IntPtr BufferPtr;
        public int Length;
        public long FileOffset;
    }
}
