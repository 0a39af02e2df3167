/*
 * Wraps a count of free buffer bytes in a 16-bit acknowledgement value, which ToString shows in
 * hex.
 */
using Common;

namespace BRIVOTEC.Network.Physical.Elements
{
    internal class DataAck
    {
        /// <summary>
        /// Counts at or above 65535 are clamped, so 100000 becomes 0xFFFF.
        /// </summary>
        public DataAck          (int bytesavailable) { BufferAvailable = bytesavailable < ushort.MaxValue ? (ushort)bytesavailable : ushort.MaxValue; }
        public override string  ToString() => GetType().Name + "(0x" + BufferAvailable.ToString("X4") + ")";

        public ushort           BufferAvailable             { get; }
    }
}
