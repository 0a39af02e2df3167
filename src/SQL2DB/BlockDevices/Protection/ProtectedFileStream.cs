/*
 * Presents the part of a physical stream after a fixed offset as a stream whose data is encrypted
 * on write and decrypted on read. Position is logical, counted from that offset. Each Read or
 * Write moves the physical stream to offset plus Position and wraps it in a short-lived
 * CryptoStream whose transform is keyed to that logical position. Because each 16-byte block
 * depends on its offset, data decodes correctly only when read from the positions it was written
 * at, in whole blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Protection
{
  public class ProtectedFileStream : Stream
  {

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => true;

    /// <summary>
    /// The logical length is zero when the physical file is shorter than the offset.
    /// </summary>
    public override long Length => Math.Max(0, PhysicalFile.Length - PhysicalOffset);

    public override long Position { get; set; }

    public Stream PhysicalFile { get; }
    public long PhysicalOffset { get; }

    protected ProtectionProvider Protection { get; }


    /// <summary>
    /// Constructs an instance.
    /// </summary>
    /// <param name="physicalfile">The protected base stream containing transformable data</param>
    /// <param name="offset">The stream offset (absolute).</param>
    /// <param name="protection">The protection provider.</param>

    public ProtectedFileStream(Stream physicalfile, long offset, ProtectionProvider protection)
    {
      Protection = protection ?? throw new ArgumentNullException(nameof(protection));

      PhysicalFile = physicalfile ?? throw new ArgumentNullException(nameof(physicalfile));
      PhysicalOffset = offset;
    }

    public override void Flush()
    {
      PhysicalFile.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      PhysicalFile.Position = PhysicalOffset + Position;

      // The decryptor starts at the logical position, matching the offset the encryptor used when
      // these bytes were written.
      using var transform = Protection.CreateDecryptor(Position);
      // leaveOpen true keeps the physical file open after the CryptoStream is disposed.
      using var cs = new CryptoStream(PhysicalFile, transform, CryptoStreamMode.Read, true);

      count = cs.Read(buffer, offset, count);
      Position = Position + count;

      return count;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      long lastPosition;

      switch (origin)
      {
        case SeekOrigin.Begin: lastPosition = offset; break;
        case SeekOrigin.End: lastPosition = Length + offset; break;
        case SeekOrigin.Current: lastPosition = Position + offset; break;
        default: throw new ArgumentException();
      }

      //  Ensure requested position resides within the data segment.

      lastPosition = Math.Max(0, lastPosition);
      // Seeks are clamped to the range 0 to Length, so seeking past the end stops at the end.
      lastPosition = Math.Min(Length, lastPosition);

      Position = lastPosition; return lastPosition;
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      PhysicalFile.Position = PhysicalOffset + Position;

      using var transform = Protection.CreateEncryptor(Position);
      // Disposing the CryptoStream flushes the final block, and P4248Transform rejects any
      // leftover partial block, so a count that is not a multiple of 16 fails the alignment check.
      using var cs = new CryptoStream(PhysicalFile, transform, CryptoStreamMode.Write, true);
      
      cs.Write(buffer, offset, count);
      Position = Position + count;
    }

  }

}
