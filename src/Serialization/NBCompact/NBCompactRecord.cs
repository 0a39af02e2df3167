using System;
using System.Linq;

namespace Serialization.NBCompact
{
    /// <summary>
    /// Base type for every record. Tag identifies the record type on the wire, so two concrete
    /// types must never share a tag value.
    /// </summary>
    public abstract class NBCompactRecord
    {
        /// <summary>
        /// Returns the Tag value associated with this messages type.
        /// This constitutes a gaurantee that the Tag value of an instance
        /// will be the same as the Tag value of Type declaring the given instance.
        /// </summary>
        public abstract int Tag { get; }
    }

    /// <summary>
    /// NBC Digest Table.
    /// Contains buffer data blocks of size 32 bytes, can be used in place of 32 byte repeating blocks.
    /// 
    /// Translation of references can be done in order to achieve minimum size,
    /// eg. constant references to 32 byte blocks can be kept to an index and are
    /// translated into the resulting buffer when read and loaded.
    /// 
    /// this messages does not support unordered serialization.
    /// </summary>
    internal class NBCompactDigestTable : NBCompactRecord
    {
        public byte[] Data;
        public const int TagValue = 1;
        public override int Tag { get => TagValue; }
    }

    /// <summary>
    /// NBC String/Name Lookup Table.
    /// This table consists repeated name values to make the file / messages size smaller.
    /// 
    /// Strings in this buffer are extracted in sequence until the end of the buffer is reached.
    /// 
    /// This message does not support unordered serialization.
    /// </summary>
    internal class NBCompactStringTable : NBCompactRecord
    {
        public byte[] Data;
        public const int TagValue = 2;
        public override int Tag { get => TagValue; }
    }
}
