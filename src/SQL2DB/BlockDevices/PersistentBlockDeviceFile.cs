using SQL2DB.BlockDevices.Abstract;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// A device file kept in the container: every write appends a data block to the container,
    /// and the segment map tells which blocks hold which bytes. Bytes never written read as zero.
    /// </summary>
    public class PersistentBlockDeviceFile : BlockDeviceFile
    {
        public BlockDeviceSegmentMap Map { get; } = new BlockDeviceSegmentMap();

        public override long FileSize => Map.SegmentCount == 0 ? 0 : Map.GetSegment(-1).LBALimit;

        public PersistentBlockDeviceFile(BlockDeviceContainer container, string name, int fileindex, DeviceKind character)
            : base(container, name, fileindex, character)
        {
        }

        public override int Read(IOParameters io)
        {
            foreach (var part in Map.Read(io.FileOffset, io.Length))
            {
                var partio = new IOParameters
                {
                    Buffer = io.Buffer,
                    BufferPtr = io.BufferPtr,
                    BufferOffset = io.BufferOffset + (int)(part.FileOffset - io.FileOffset),
                    Length = (int)part.Length,
                    FileOffset = part.FileOffset,
                };
                if (part.Content == null)
                    BlockDeviceFOP.Zero(partio);
                else
                    Container.Read(this, partio, part.Content);
            }
            return io.Length;
        }

        public override void Write(IOParameters io)
        {
            Map.Insert(Container.Write(this, io));
        }

        public override void Clear()
        {
            Map.Clear();
        }
    }
}
