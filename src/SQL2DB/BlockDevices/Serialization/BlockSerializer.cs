using System;
using System.IO;

using Common;
using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using Security.P4363.Serialization;
using Security.P4363;


namespace SQL2DB.BlockDevices.Serialization
{

  /// <summary>
  /// Performs the write/read serialization of a block header and its body.
  /// </summary>

  public class BlockSerializer
  {

    /// <summary>
    /// The alignment imposed on a serialized block header.
    /// </summary>

    public const int Alignment = 0x10;

    /// <summary>
    /// Writes a block to a physical file, aligns it thereafter and copies optional CONTENT.
    /// </summary>
    /// <param name="destination">The physical file to write the header to.</param>
    /// <param name="block">The block to serialize and write.</param>
    /// <param name="data">An optional blob that needs to be complement the header.</param>

    public static void Serialize(Stream destination, BlockHeader block, byte[] data = null)
    {
      // The block is built in memory so the length patch seeks only there. The destination only
      // needs a readable Position and sequential writes.
      using var buffer = new MemoryStream();

      // Optional data follows the padded block without alignment and is not counted in
      // HeaderLength.
      using var blockwriter = new BlockDataWriter(buffer);

      //  [storage]

      block.CP = destination.Position;

      // CP was taken from the destination beforehand, so it records where the block starts there.
      blockwriter.WriteBlock(block);

      //  [interop]

      buffer.Position = 0; buffer.CopyTo(destination);

      //  optional data

      if (data != null) destination.Write(data, 0, data.Length);
    }
    public static BlockHeader Deserialize(Stream source)
    {
      //  [interop]

      var index = source.Position;

      using var buffer = new MemoryStream();

      using var reader = new BlockDataReader(buffer);

      //  Read the first 16 bytes, then complete or rewind to the block length stored in the header.

      source.CopySection(buffer, 0x10);

      // Every written block is at least 16 bytes, so the first 16 always hold the length field.
      // value is the count actually buffered.
      var value = (ushort)buffer.Length;

      buffer.Position = 0x02; var length = reader.ReadUInt16();

      // Longer blocks get the rest copied (length 48 copies 32 more bytes); shorter ones rewind
      // the source by the surplus.
      if (value < length) { buffer.Position = buffer.Length; source.CopySection(buffer, length - value); }
      else { source.Position -= value - length; } 
      
      // The source ends just past the block, ready for the next Deserialize.
      buffer.Position = 0x00; var block = reader.ReadBlock(); block.CP = index; source.Position = index + block.HeaderLength;

      //  [return]

      return block;
    }

    public static byte[] SerializeKeyMaterial(ProtectionKeyMaterial argument)
    {
      return ProtectionKeySerializer.SerializeKeyMaterial(argument);
    }
    public static ProtectionKeyMaterial DeserializeKeyMaterial(byte[] argument)
    {
      return ProtectionKeySerializer.DeserializeKeyMaterial(argument);
    }
    /// <summary>
    /// Layout: id byte 1, revision byte 1, Int64 SeedingOffset, then the key with a 7-bit length; a
    /// 16-byte key gives 27 bytes. Algorithm is not stored.
    /// </summary>
    public static byte[] SerializeContainerKey(ContainerKeyMaterial argument)
    {
      using var buffer = new MemoryStream();

      using var writer = new BlockDataWriter(buffer);

      writer.Write((byte)1);                              //  SERIALIZE ID
      writer.Write((byte)1);                              //  SERIALIZE REV 
      writer.Write(argument.SeedingOffset);
      writer.WriteBuffer(argument.FileEncryptionKey);

      return buffer.ToArray();
    }
    public static ContainerKeyMaterial DeserializeContainerKey(byte[] argument)
    {
      var result = new ContainerKeyMaterial();

      using var buffer = new MemoryStream(argument);
      using var reader = new BlockDataReader(buffer);

      // ID and revision are read but not checked.
      reader.ReadByte();                                  //  SERIALIZE ID
      reader.ReadByte();                                  //  SERIALIZE REV 
      result.SeedingOffset = reader.ReadInt64();
      result.FileEncryptionKey = reader.ReadBuffer();

      return result;
    }

  }

}
