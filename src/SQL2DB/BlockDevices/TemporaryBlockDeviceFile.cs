/*
 * Keeps the bytes of a temporary device file in a memory stream. Reads and writes each lock that
 * stream, so concurrent transfers cannot disturb each other's stream position. A read that runs
 * past the end of the stream fills the rest with zeros, and a write past the end grows the stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SQL2DB.BlockDevices.Abstract;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// A device file for temporary data: it lives in memory only and is gone once closed.
    /// </summary>
    public class TemporaryBlockDeviceFile : BlockDeviceFile
    {
        private readonly MemoryStream _content = new MemoryStream();

        public override long FileSize => _content.Length;

        public TemporaryBlockDeviceFile(BlockDeviceContainer container, string name, int fileindex)
            : base(container, name, fileindex, DeviceKind.TEMP)
        {
        }

        public override int Read(IOParameters io)
        {
            lock (_content)
            {
                // A new array starts zeroed, so bytes past the end read as zero: reading 100 bytes
                // at offset 950 of a 1000-byte stream copies 50 bytes and leaves the last 50 as
                // zero.
                var buffer = new byte[io.Length];
                if (io.FileOffset < _content.Length)
                {
                    _content.Position = io.FileOffset;
                    _content.ReadExactly(buffer, 0, (int)Math.Min(io.Length, _content.Length - io.FileOffset));
                }
                // Native memory at BufferPtr is used whenever it is set; otherwise the managed
                // Buffer is used, and BufferOffset applies to either.
                if (IntPtr.Zero != io.BufferPtr)
                    Marshal.Copy(buffer, 0, io.BufferPtr + io.BufferOffset, io.Length);
                else
                    Array.Copy(buffer, 0, io.Buffer, io.BufferOffset, io.Length);
                return io.Length;
            }
        }

        public override void Write(IOParameters io)
        {
            lock (_content)
            {
                var buffer = new byte[io.Length];
                if (IntPtr.Zero != io.BufferPtr)
                    Marshal.Copy(io.BufferPtr + io.BufferOffset, buffer, 0, io.Length);
                else
                    Array.Copy(io.Buffer, io.BufferOffset, buffer, 0, io.Length);
                // Setting Position past Length and then writing extends the stream and fills the
                // gap with zeros.
                _content.Position = io.FileOffset;
                _content.Write(buffer, 0, io.Length);
            }
        }
    }
}
