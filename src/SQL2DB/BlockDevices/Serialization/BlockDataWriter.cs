/*
 * Writes one block as a type byte, a flags byte and a two-byte length placeholder, followed by the
 * type-specific body. It then zero-pads to a 16-byte boundary and patches the padded length into
 * the placeholder. The stream is left at the end of the padded block, and the block's HeaderLength
 * is set to the same padded length.
 */
using System;
using System.IO;
using System.Text;

using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using SQL2DB.Diagnostics;


namespace SQL2DB.BlockDevices.Serialization
{

  internal class BlockDataWriter : BinaryWriter
  {

    public BlockDataWriter(Stream output) : base(output, Encoding.UTF8, true)
    {
    }

    public int Padding { get; }

    public void WriteBlock(BlockHeader block)
    {
      if (block == null) throw new ArgumentNullException(nameof(block));

      RuntimeChecking.Check(block.Type != default);

      //  BLOCKHEADERFIXED

      var start = BaseStream.Position;

      Write((byte)block.Type);
      Write(block.Flags);
      // Placeholder patched once the body size is known.
      Write((UInt16) 0);                          //  store space for total size

      //  WRITE BLOCK BODY

      switch (block)
      {
        case ProtectionKeyHeader keyheader: WriteKeyHeader(keyheader); break;
        case ProtectionVerificationHeader verify: WriteBuffer(verify.Data); break;

        case FileHeader fileheader: WriteFileHeader(fileheader); break;
        case DataBlock data: WriteFileData(data); break;

        default: throw new NotSupportedException();
      }

      var length = BaseStream.Position - start;

      // The unpadded block must stay below 0x1000 bytes, which keeps the padded length within the
      // two-byte length field.
      RuntimeChecking.Check(length < 0x1000);     //  ensure block can be read 
      RuntimeChecking.Check(0 < length);

      //  pad on 16 byte boundary

      long alignment = 0xff >> 4, alignedlength = (length + alignment) & ~alignment;

      // alignment is 0x0F; a 33-byte block rounds to (33 + 15) & ~15 = 48, so 15 zero bytes are
      // appended.
      BlockDeviceFOP.ZeroSection(BaseStream, alignedlength - length);

      //  patch block length on header

      length = alignedlength;

      block.HeaderLength = (UInt16)length;

      //  jump back to start, overwrite length

      BaseStream.Position = start + 2; Write((UInt16)length);

      //  jump back
      
      BaseStream.Position = start + length;
    }
    public void WriteBuffer(byte[] argument)
    {
      Write7BitEncodedInt(argument.Length);
      Write(argument, 0, argument.Length);
    }

    void WriteKeyHeader(ProtectionKeyHeader keyheader)
    {
      Write(keyheader.MethodIdentifier);
      // A null key identifier is written as an empty string.
      Write(keyheader.KeyIdentifier ?? ""); //  KEYID
      WriteBuffer(keyheader.EncodedCryptogram);
    }

    void WriteFileHeader(FileHeader fileheader)
    {
      Write(fileheader.FileIndex);
      Write(fileheader.FileName);
    }

    void WriteFileData(DataBlock data)
    {
      Write(data.FileIndex);
      Write(data.LBA);
      Write(data.Length);
      Write(data.OnDiskLength);
      Write(data.TS);
    }

  }

}
