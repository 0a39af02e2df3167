using System;


namespace SQL2DB.BlockDevices.Abstract
{
  /// <summary>
  /// Each value is one ASCII byte and is the first byte of every serialized block. Zero is not a
  /// member, which BlockDataWriter relies on to reject unset types.
  /// </summary>
  public enum BlockType : byte
  {

    FileData = (byte)'D',

    StartingBlock = (byte)'Q',

    FileHeader = (byte)'F',

    ProtectionKey = (byte)'K',
    ProtectionVerifier = (byte)'V',

  }

  /// <summary>
  /// Represents the base class for a block header.
  /// </summary>

  public abstract class BlockHeader
  {

    /// <summary>
    /// The stream position where the block starts, set by the serializer on both write and read.
    /// </summary>
    public long CP;

    private byte _flags;

    /// <summary>
    /// Represents the block type.
    /// </summary>

    public abstract BlockType Type { get; }

    /// <summary>
    /// Gets or sets the user specific flags associated with the <see cref="Type"/> of this instance
    /// </summary>

    public virtual byte Flags { get => GetFlags(); set => SetFlags(value); }

    /// <summary>
    /// Gets the total length of the serialized header.
    /// </summary>

    public ushort HeaderLength { get; internal set; }

    protected virtual void SetFlags(byte flags)
    {
      _flags = flags;
    }

    protected virtual byte GetFlags()
    { 
      return _flags; 
    }
    
    protected BlockHeader()
    {
    }

  }

}
