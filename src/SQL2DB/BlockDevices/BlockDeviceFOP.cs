/*
 * Low-level helpers that move block data between a stream and a caller's buffer, and that write
 * zeros. Each buffer operation targets either native memory at BufferPtr plus BufferOffset or the
 * managed Buffer array at the same offset. The pointer is used whenever it is non-zero.
 */
namespace SQL2DB.BlockDevices;

using Common;
using System;
using System.IO;
using System.Runtime.InteropServices;
using SQL2DB.Diagnostics;
using SQL2DB.Interop;

/// <summary>
/// Contains [Functional Opertors] which implement system IO.
/// </summary>
internal static class BlockDeviceFOP {

    /// <summary>
    /// Reads exactly io.Length bytes in a single Read call. Any shorter read, such as one near the
    /// end of the stream, is logged with the stream position and length and then thrown.
    /// </summary>
    public static void Read(Stream fs, IOParameters io) {
        int blocksize = io.Length;
        byte[] tmpbuf = new byte[blocksize];
        int count;
        count = fs.Read(tmpbuf, 0, blocksize);
        if (count != blocksize) {
            Log.Restraint($"E4193-28: @BlockDeviceFOP: {fs.Position:X6} / {fs.Length:X6}");
            throw new ApplicationException($"E4193-28: block size mismatch ({blocksize},{count}).");
        }
        if (IntPtr.Zero != io.BufferPtr)
            Marshal.Copy(tmpbuf, 0, io.BufferPtr + io.BufferOffset, blocksize);
        else
            Array.Copy(tmpbuf, 0, io.Buffer, io.BufferOffset, blocksize);
    }

    public static void Zero(IOParameters io) {
        
        // zero out a buffer via memset
        if(IntPtr.Zero != io.BufferPtr)
            NativeMemoryHelper.VdbMemoryZero(io.BufferPtr + io.BufferOffset, io.Length);
        else 
            Array.Clear(io.Buffer, io.BufferOffset, io.Length);
    }

    public static void ZeroSection(this Stream s, long length) {
        RuntimeChecking.Check(0 <= length, "E4246-04: length must not be negative.");
        // Writes in chunks of at most 0x4000 bytes from one zeroed array. For length 40000 the
        // writes are 16384, 16384 and 7232 bytes; length 0 writes nothing.
        int bufsize = (int) Math.Min(length, 0x4000);
        int count;

        byte[] b = new byte[bufsize];
        while (0 < length) {
            count = (int)Math.Min(length, bufsize);
            s.Write(b, 0, count);
            length -= count;
        }
    }
}
