/*
 * Reads the binary encoding with UTF-8 strings. Bitmaps are byte runs continued by the high bit,
 * flags and tags are 7-bit encoded integers, and lists are a fixed four-byte count followed by
 * that many items.
 */
using MIF.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MIF.Serialization
{
    public class MIReader : BinaryReader
    {
        public MIReader(Stream input, bool leaveOpen) : base(input, Encoding.UTF8, leaveOpen) { }

        public MIBitmap ReadBitmap()
        {
            var list = new List<byte>();
            do
            {
                var value = ReadByte();
                list.Add(value);
            }
            while ((list[list.Count - 1] & 0b10000000) != 0);
            return new MIBitmap(list);
        }
        public T ReadFlags<T>() where T : Enum
        {
            return (T)Enum.ToObject(typeof(T), Read7BitEncodedInt());
        }
        public int ReadTag()
        {
            return Read7BitEncodedInt();
        }
        /// <summary>
        /// The callback reads each element and must consume exactly one item. A zero or negative
        /// count returns an empty list.
        /// </summary>
        public List<T> ReadList<T>(Func<MIReader, T> es)
        {
            var result = new List<T>();
            var count = ReadInt32();
            for (int index = 0; index < count; index++)
            {
                result.Add(es(this));
            }
            return result;
        }
        public List<string> ReadStringList()
        {
            var result = new List<string>();
            var count = ReadInt32();
            // The post-decrement runs the body count times, and each string carries BinaryReader's
            // length prefix.
            while (0 < count--)
                result.Add(ReadString());
            return result;
        }
    }
};
