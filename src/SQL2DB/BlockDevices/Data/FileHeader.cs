/*
 * Header block that names a container file by index and name. It keeps the device kind in the
 * header's flags byte, so reading Flags returns the kind and setting Flags updates both the base
 * field and Characteristic.
 */
using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{

  public class FileHeader : BlockHeader
  {

    public int FileIndex;
    public string FileName;

    public DeviceKind Characteristic;

    public override Abstract.BlockType Type => Abstract.BlockType.FileHeader;


    public FileHeader()
    {
    }

    public FileHeader(int fileindex, string filename, DeviceKind character)
      : this()
    {
      FileName = filename;
      FileIndex = fileindex; 

      Characteristic = character;
    }

    public override string ToString()
    {
      return $"FILE({FileIndex}, {FileName})";
    }

    protected override byte GetFlags()
    {
      return (byte)Characteristic;
    }

    protected override void SetFlags(byte flags)
    {
      base.SetFlags(flags);
      
      Characteristic = (DeviceKind)flags;
    }

  }

}
