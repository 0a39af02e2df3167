/*
 * BinaryReader over a DNS message that reads big-endian integers, type codes, character-strings
 * and names. Names are decoded against the whole original message, so compression pointers resolve
 * correctly. A nested reader built from an outer reader and an offset reads a slice of that
 * message; Offset plus the stream position maps local positions back into OriginalData, which
 * always comes from the outermost reader. ReadName decodes the name at the current position
 * through the pointer-following overload, then SkipName advances the stream past only the bytes
 * the name occupies locally. Verbose enables debug tracing of each byte read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using Common;
using Communication.Interfaces.DNS.Query;
using System.Collections.Generic;

namespace Communication.Interfaces.DNS.Serialization
{
  public class DnsReader
    : BinaryReader
  {
    /// <summary>
    /// The bytes this reader's own stream was built on; for a nested reader, only its slice.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Cache of decoded names keyed by absolute offset, filled by GetNameByOffset.
    /// </summary>
    private readonly SortedList<long, string> _names;
    protected byte[] Buffer => this._data;
    protected long Offset { get; }
    protected DnsReader Outer { get; }
    /// <summary>
    /// Climbs to the outermost reader, because compression pointers are offsets into the whole
    /// message.
    /// </summary>
    public byte[] OriginalData => this.Outer?.OriginalData ?? this._data;
    public DnsReader(byte[] data)
      : base(new MemoryStream(data))
    {
      this._data = data;
      this._names = new SortedList<long, string>();
      this.Trace("parsing offset 0x" + this.Offset.ToString("X2") + ":",
        HexDump.Convert(data, 16));
    }
    /// <summary>
    /// offset is where content starts within the outer message; ReadName() adds it to local
    /// positions to get absolute ones.
    /// </summary>
    public DnsReader(DnsReader outer, long offset, byte[] content)
      : this(content)
    {
      this.Outer = outer ?? throw new ArgumentNullException();
      this.Offset = offset;
    }
    #region Properties
    public bool Verbose { get; set; }
    #endregion
    public override string ToString() => this.GetType().Name + "(" + this.GetHashCode().ToString() + ")";
    #region Tracing method(s)
    private void Trace(string message, object data = null)
    {
      if (this.Verbose)
      {
        Log.CreateDebug()
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithData(data)
          .Submit();
      }
    }
    #endregion
    public DnsType ReadDnsType() => (DnsType)this.ReadBe16();
    /// <summary>
    /// NetworkToHostOrder undoes the little-endian read on a little-endian host; for example, bytes
    /// 00 01 give 1.
    /// </summary>
    public ushort ReadBe16() => (ushort)IPAddress.NetworkToHostOrder(base.ReadInt16());
    public uint ReadBe32() => (uint)IPAddress.NetworkToHostOrder(base.ReadInt32());
    /// <summary>
    /// Decodes the name starting at an absolute offset into OriginalData without moving the stream.
    /// State s is 0 at a length byte, a positive count of label bytes still to copy, or -1 after
    /// the first byte of a pointer. A zero length ends the name. A byte with both top bits set
    /// starts a 14-bit pointer; the next byte completes it, and decoding jumps to that offset.
    /// </summary>
    public string ReadName(long offset)
    {
      var result = new StringBuilder();
      var pointer = 0;
      var recursecount = 0;
      long origin;
      origin = offset;
      var s = 0;
      for(;;)
      {
        var c = this.OriginalData[offset++];
        this.Trace("  offset " + offset.ToString("X2")
          + " s " + s.ToString("0,3")
          + " next "
          + (c < 32 || c >= 128
          ? c.ToString("X2")
          : new string((char)c, 1).Quote(QuoteFormat.SingleQuoteEscapeDuplicate)));
        // The terminator counts only in state 0; a zero inside a label or as a pointer's low byte
        // is data.
        if (0 == s && 0 == c) break;
        switch (s)
        {
          case 0:
            // For example, bytes C0 0C: 0xC0 has both top bits set, so pointer = 0; the next byte
            // makes it 0x000C and decoding continues at offset 12.
            if (0xC0 == (c & 0xC0))
            {
              s = -1;
              pointer = (c & 0x3F);
              // A finite message holds at most as many pointers as bytes, so more jumps than bytes
              // can only be a cycle.
              recursecount++;
              if (recursecount > this.OriginalData.Length)
              {
                throw new InvalidDataException("E3088-02: DNS name compression loop.");
              }
            }
            else s = (c & 0x3F);
            // Puts a dot between labels. The check prevents a doubled dot when a pointer follows a
            // label, because the pointer's first byte also passes through this branch.
            if (0 < result.Length)
            {
              if (result[result.Length - 1] != '.') result.Append('.');
            }
            break;
          case -1:
            pointer = (pointer << 8) | c;
            offset = pointer;
            s = 0;
            break;
          default:
            // Each byte becomes one char, so bytes 128-255 become those char codes rather than
            // decoded UTF-8.
            result.Append((char)c);
            s--;
            break;
        }
      }
      this.Trace("read name at 0x" + origin.ToString("X2") + " " + result);
      return result.ToString();
    }
    /// <summary>
    /// Reads the name at the current position through the absolute-offset overload, then skips its
    /// local bytes; throws when the stream is already at its end.
    /// </summary>
    public string ReadName()
    {
      string result;
      if (this.BaseStream.Position < this.BaseStream.Length)
      {
        // Adding Offset turns the slice-relative position into an absolute position in
        // OriginalData.
        result = this.ReadName(this.Offset + this.BaseStream.Position);
        this.SkipName();
      }
      else throw new EndOfStreamException("E3088-01: DNS reader EOF.");
      return result;
    }
    /// <summary>
    /// Reads length-prefixed character-strings until the stream ends and joins them as UTF-8 with
    /// no separator; for example, 02 "hi" 01 "!" gives "hi!".
    /// </summary>
    public string ReadTextData()
    {
      int n;
      var buffer = new MemoryStream();
      while (this.BaseStream.Position < this.BaseStream.Length)
      {
        n = base.ReadByte();
        buffer.Write(this.ReadBytes(n));
      }
      return Encoding.UTF8.GetString(buffer.ToArray());
    }
    /// <summary>
    /// Advances past a name as stored here: labels up to a zero byte, or up to and including a
    /// pointer's two bytes, without following the pointer. For example, 03 "www" C0 0C consumes six
    /// bytes.
    /// </summary>
    private void SkipName()
    {
      int stateoffset;
      int ch;
      bool inname = true;
      stateoffset = 0;
      while (inname)
      {
        ch = this.ReadByte();
        switch (stateoffset)
        {
          case 0:
            if (0 == ch) inname = false;
            else
            {
              if (0xC0 == (ch & 0xC0)) stateoffset = -1;
              else stateoffset = (ch & 0x3F);
            }
            break;
          case -1:
            // The pointer's second byte ends the locally stored name; its target lies elsewhere in
            // the message.
            inname = false;
            break;
          default:
            stateoffset--;
            break;
        }
      }
    }
    /// <summary>
    /// Returns the cached name for this offset, or decodes it with a fresh reader that reads past
    /// offset bytes of the original message, then caches the result.
    /// </summary>
    private void GetNameByOffset(int offset, out string result)
    {
      if (!this._names.TryGetValue(offset, out result))
      {
        this.Trace("obtain name by offset " + offset.ToString() + " ...");
        var sr = new DnsReader(this.Outer ?? this, 0, this.OriginalData);
        sr.ReadBytes(offset);
        result = sr.ReadName();
        this._names.Add(offset, result);
      }
    }
  }
}
