/*
 * Generic map that records content written over 64-bit offset ranges and yields read instructions
 * for a requested range.
 */
using System;
using System.Collections.Generic;

namespace Common.Segmentation
{
    public interface ISegmentMap<T>
    {
        void Write(Int64 offset, Int64 length, Int64 ts, T content, Int64 co);

        IEnumerable<ReadInstruction<T>> Read(Int64 offset, Int64 length);
    }
}
