/*
 * Stores a growable bit set packed seven bits per byte, where each byte's high bit marks that
 * another byte follows. MIReader.ReadBitmap reads this same layout back.
 */
using System;
using System.Collections.Generic;

namespace MIF.Serialization
{
    public class MIBitmap
    {
        public MIBitmap() { _bytes = new List<byte>(); }
        public MIBitmap(List<byte> list) { _bytes = list; }

        public bool this[int index]
        {
            get => GetBit(index);
            set => SetBit(index, value);
        }

        public byte[] GetBytes()
        {
            return _bytes.ToArray();
        }
        private void SetBit(int index, bool value)
        {
            // Example: setting bit 9 on an empty bitmap gives byteindex 1 and bitindex 2. The loop
            // adds byte 0, then flags it with 0x80 and adds byte 1, giving 0x80, 0x04. Clearing a
            // bit past the end also grows the list.
            int byteindex = index / 7;
            int bitindex = index % 7;
            // if data does not match yet
            while (byteindex >= _bytes.Count)
            {
                // any previous byte?
                if (_bytes.Count > 0)
                {
                    // set high bit
                    _bytes[_bytes.Count - 1] |= 0b10000000;
                }
                // add empty field
                _bytes.Add(0);
            }
            // set given value
            if (value)
            {
                // set bit
                _bytes[byteindex] = (byte)(_bytes[byteindex] | (1 << bitindex));
            }
            else
            {
                // unset bit
                _bytes[byteindex] = (byte)(_bytes[byteindex] & ~(1 << bitindex));
            }
        }
        private bool GetBit(int index)
        {
            int byteindex = index / 7;
            int bitindex = index % 7;
            // A bit beyond the stored bytes reads as false.
            return byteindex < _bytes.Count ? (_bytes[byteindex] & (1 << bitindex)) != 0 : false;
        }

        private readonly List<byte> _bytes;
    }
}
