/*
 * Reads one serialized block: a fixed four-byte prefix of type, flags and total length, then a
 * type-specific body. Strings use BinaryReader's length-prefixed UTF-8 form, and buffers use a
 * 7-bit encoded length followed by the bytes, matching BlockDataWriter. The underlying stream
 * stays open when the reader is disposed.
 */
using System;
using System.IO;
using System.Text;

using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;


namespace SQL2DB.BlockDevices.Serialization
{
  internal class BlockDataReader : BinaryReader
  {

    public BlockDataReader(Stream input) : base(input, Encoding.UTF8, true)
    {
    }

    public BlockHeader ReadBlock()
    {
      var position = BaseStream.Position;

      //  BLOCKHEADERFIXED

      var type = (Abstract.BlockType)ReadByte();
      var flags = ReadByte();
      var length = ReadUInt16();

      BlockHeader block;

      // After the body is read, the stream jumps to the block start plus the stored length, which
      // skips the alignment padding. CP and HeaderLength then record where the block began and its
      // padded size.
      switch (type)
      {
        case Abstract.BlockType.StartingBlock: block = ReadStartingBlock(); break;
        case Abstract.BlockType.ProtectionKey: block = ReadProtectionKey(); break;
        case Abstract.BlockType.ProtectionVerifier: block = ReadProtectionVerify(); break;

        // For file headers, the flags byte carries the device kind.
        case Abstract.BlockType.FileHeader: block = ReadFileHeader(flags); break;
        case Abstract.BlockType.FileData: block = ReadFileData(flags); break;

        default: throw new NotSupportedException($"E4193-08: block type {type} was not supported at position {position} in [{BaseStream}].");
      }

      //  Jump to end of stored block data.

      BaseStream.Position = position + length; block.CP = position; block.HeaderLength = length; return block;
    }

    public byte[] ReadBuffer()
    {
      var length = Read7BitEncodedInt();

      return ReadBytes(length);
    }

    BlockHeader ReadStartingBlock()
    {
      throw new NotSupportedException();
    }
    ProtectionKeyHeader ReadProtectionKey()
    {
      return new()
      {
        MethodIdentifier = ReadString(),
        KeyIdentifier = ReadString(),

        EncodedCryptogram = ReadBuffer(),
      };
    }
    ProtectionVerificationHeader ReadProtectionVerify()
    {
      return new()
      {
        Data = ReadBuffer(),
      };
    }

    FileHeader ReadFileHeader(byte flags)
    {
      return new()
      {
        FileIndex = ReadInt32(),
        FileName = ReadString(),

        Characteristic = (DeviceKind)flags,
      };
    }
    /// <summary>
    /// Field order matches WriteFileData: index, LBA, length, on-disk length and timestamp, 28 body
    /// bytes that with the 4-byte prefix fill exactly 32 aligned bytes.
    /// </summary>
    DataBlock ReadFileData(byte flags)
    {
      return new()
      {
        FileIndex = ReadInt32(),

        LBA = ReadInt64(),
        Length = ReadInt32(),

        OnDiskLength = ReadInt32(),

        TS = ReadInt64(),
      };
    }

  }

}
