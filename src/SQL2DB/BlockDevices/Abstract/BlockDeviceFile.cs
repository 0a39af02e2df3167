using System.Threading;
using SQL2DB.BlockDevices.Data;


namespace SQL2DB.BlockDevices.Abstract
{
  /// <summary>
  /// Specifies the abstraction to the varying container formats. The file handles on the Database Core side are representatives of implementations of this class.
  /// </summary>
  /// <remarks>
  /// The handle is created with an open count of one. When the open count reaches zero on <see cref="Close"/>, the handle is released by its container.
  /// </remarks>

  public abstract class BlockDeviceFile
  {
    //  GLOBAL

    static int _seed;

    //  APPLICATION

    int _opencount;

    public abstract int Read(IOParameters io); 
    public abstract void Write(IOParameters io);

    public DeviceKind Characteristic { get; }
    public BlockDeviceContainer Container { get; }

    public int HandleNumber { get; }
    public int FileIndex { get; }
    /// <summary>
    /// Subclasses that do not override this report a size of zero.
    /// </summary>
    public virtual long FileSize => 0;
    public string Name { get; }

    protected int OpenCount => _opencount;


    /// <summary>
    /// Creates and initializes a block-device file implementation instance.
    /// </summary>
    /// <param name="container">The container linked to the created object.</param>
    /// <param name="name">The file name.</param>
    /// <param name="fileindex">The file index associated with the 'name'.</param>
    /// <param name="character">The character flags (e.g., to mark this file a log file).</param>

    public BlockDeviceFile(BlockDeviceContainer container, string name, int fileindex, DeviceKind character)
    {
      Name = name;
      FileIndex = fileindex;
      Container = container;

      // _seed is static, so handle numbers are unique across all files in the process and the
      // first one is 1. Interlocked keeps concurrent constructors from sharing a number.
      HandleNumber = Interlocked.Increment(ref _seed);

      Characteristic = character;

      // initial value

      _opencount = 1;
    }

    public override string ToString()
    {
      return GetType().Name + $"({Container.ContainerKey}/{Name})";
    }

    public virtual void Clear()
    {
    }

    /// <summary>
    /// Only the call that brings the open count exactly to zero hands the handle back to the
    /// container. Further calls drive the count negative and release nothing.
    /// </summary>
    public virtual void Close()
    {
      if (Interlocked.Decrement(ref _opencount) == 0)
      {
        Container.Close(this);
      }
    }

  }

}
