/*
 * Typed views over FlagsBitmap in which each enum value's number is its bit index. The byte-list
 * constructors rebuild a bitmap read from a stream, so writer and reader agree as long as the enum
 * numbers stay the same.
 */
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using System.Collections.Generic;

namespace DORLERIA.Streams.Serialization
{
    internal class ElementBitmap : FlagsBitmap
    {
        public ElementBitmap()
        {
        }
        public ElementBitmap(IEnumerable<byte> list) : base(list) { }
        public bool this[ElementCode index]
        {
            get => GetBit((int)index);
            set => SetBit((int)index, value);
        }
    }
    internal class SegmentBitmap : FlagsBitmap
    {
        public SegmentBitmap()
        {
        }
        public SegmentBitmap(IEnumerable<byte> list) : base(list) { }
        public bool this[SegmentCode index]
        {
            get => GetBit((int)index);
            set => SetBit((int)index, value);
        }
    }
}
