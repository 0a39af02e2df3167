namespace Common;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

public static class StreamExtensions
{
    /// <summary>
    /// Specialization of Stream::Write requires less wordy syntax at call site.
    /// </summary>
    /// <param name="stream">Write to this</param>
    /// <param name="data">Write this</param>
    public static void Write(this Stream stream, byte[] data) => stream.Write(data, 0, data.Length);

    /// <summary>
    /// Ensures that the stream supports seeking, copying it to a MemoryStream if necessary.
    /// </summary>
    /// <param name="s">A stream to make seekable</param>
    public static Stream ToSeekableStream(this Stream s)
    {
        if (!s.CanSeek)
        {
            var copy = new MemoryStream();
            s.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }
        return s;
    }

    /// <summary>Largely a matter of style, but, simplifies call site compared to traditional use.</summary>
    static public byte[] ToSHA256(this Stream s) => SHA256.Create().ComputeHash(s);

    /// <summary>
    /// Copy a limited number of bytes from one stream to another.
    /// </summary>
    /// <param name="s">Copy from here</param>
    /// <param name="t">Copy to here</param>
    /// <param name="limit">and this many bytes</param>
    /// <returns>False if the end of the source stream was reached before the limit</returns>
    /// <exception cref="ArgumentException"></exception>
    static public bool CopySection(this Stream s, Stream t, long limit)
    {
        bool result = true;
        if (limit < 0)
        {
            throw new ArgumentException("E4246-02: section length must be zero or positive.");
        }
        // Buffer is at most 16 KiB and zero length for a zero limit, in which case nothing is
        // read.
        var buffer = new byte[Math.Min(limit, 16384)];
        while (0 < limit)
        {
            var count = (int)Math.Min(limit, buffer.Length);
            count = s.Read(buffer, 0, count);
            // A zero read means the source ended early; bytes copied so far stay written.
            if (0 == count)
            {
                result = false;
                break;
            }
            t.Write(buffer, 0, count);
            limit -= count;
        }
        return result;
    }

    static public async Task<bool> CopySectionAsync(this Stream s, Stream t, long limit)
    {
        bool result = true;
        if (limit < 0)
        {
            throw new ArgumentException("E4246-02: section length must be zero or positive.");
        }
        var buffer = new byte[Math.Min(limit, 16384)];
        while (0 < limit)
        {
            var count = (int)Math.Min(limit, buffer.Length);
            count = await s.ReadAsync(buffer, 0, count);
            if (0 == count)
            {
                result = false;
                break;
            }
            await t.WriteAsync(buffer, 0, count);
            limit -= count;
        }
        return result;
    }

    static public byte[] ReadArray(this Stream s)
    {
        if (s is MemoryStream ms)
        {
            // ToArray copies the whole buffer regardless of the current position.
            return ms.ToArray();
        }
        using var destination = new MemoryStream();
        s.CopyTo(destination);
        return destination.ToArray();
    }
}
