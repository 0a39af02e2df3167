using System;

namespace Common.Segmentation
{
    /// <summary>
    /// One piece of a read from a segment map: Length bytes at FileOffset come from Content,
    /// starting at ContentOffset within it. A gap between written ranges has no content.
    /// </summary>
    public class ReadInstruction<T>
    {
        public Int64 FileOffset { get; }

        public Int64 Length { get; }

        public T Content { get; }

        public Int64 ContentOffset { get; }

        public ReadInstruction(Int64 fileoffset, Int64 length, T content, Int64 contentoffset)
        {
            FileOffset = fileoffset;
            Length = length;
            Content = content;
            ContentOffset = contentoffset;
        }
    }
}
