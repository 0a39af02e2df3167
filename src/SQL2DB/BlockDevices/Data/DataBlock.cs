using System;
using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{

  public class DataBlock : Abstract.BlockHeader
  {

    public int FileIndex;
    public int Length;
    /// <summary>
    /// LBA and Length form a half-open extent: LBA 0x1000 with Length 0x200 ends at LBALimit
    /// 0x1200.
    /// </summary>
    public long LBA;
    public int OnDiskLength;
    public long TS;

    /// <summary>
    /// Gets the end of the logical extent of this block.
    /// </summary>

    public long LBALimit => LBA + Length;

    public override Abstract.BlockType Type => Abstract.BlockType.FileData;

    /// <summary>
    /// Length of this block when written to an external file.
    /// </summary>

    public static int EncodedByteSize = 0x14;


    public DataBlock()
    {
    }

    public override string ToString()
    {
      return $"DATA({FileIndex}, @{CP:X8}, {LBA:X8}, {Length.ToString("X").PadLeft(6, '_')})";
    }

  }

}
