/*
 * Header block of the starting-block type, with no body fields of its own.
 */
using SQL2DB.BlockDevices.Abstract;


namespace SQL2DB.BlockDevices.Data
{

  internal class StartingBlock : Abstract.BlockHeader
  {

    public override Abstract.BlockType Type => Abstract.BlockType.StartingBlock;

    public StartingBlock()
    {
    }
    
  }

}
