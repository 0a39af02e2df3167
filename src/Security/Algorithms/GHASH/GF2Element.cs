/*
 * Performs addition and multiplication of GHASH field elements stored as byte blocks, where the
 * most significant bit of byte 0 is the coefficient of X^0. Add and Multiply overwrite this
 * element's buffer and return the same instance, so chained calls and Power accumulate into one
 * array. Multiply walks the factor's bits, adds a running multiple of this element for each set
 * bit, and multiplies that multiple by X through ShiftRight and the 0xE1 reduction.
 */
using System;

namespace Security.Algorithms.GHASH
{
    internal class GF2Element
    {
        /// <summary>
        /// Value returns this same array rather than a copy, so writes through it change the
        /// element.
        /// </summary>
        private readonly byte[] _value;

        public byte[] Value 
        {
            get { return _value; }
        }

        public int BlockSize
        {
            get { return _value.Length; }
        }

        public byte this[int index]
        {
            get { return _value[index]; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GF2Element"/> class.
        /// </summary>
        /// <param name="buffer">The buffer providing actual polynomial coeffisiency.</param>
        public GF2Element(byte[] buffer)
        {
            // The caller's array is kept as the element's storage, so Add and Multiply write into
            // it.
            _value = buffer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GF2Element"/> class.
        /// </summary>
        /// <param name="buffer">The buffer proving polynomial coeffisiency.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="blocksize">The blocksize.</param>
        public GF2Element(byte[] buffer, int offset, int count, int blocksize)
        {
            _value = new byte[blocksize];

            // Shorter input is zero-padded and longer input is cut. For example, count 10 with
            // blocksize 16 leaves bytes 10 to 15 zero.
            Array.Copy(buffer, offset, _value, 0, Math.Min(count, blocksize));
        }



        public GF2Element(long value, int bytes)
        {
            _value = new byte[bytes];
            // Bytes are stored low byte first, so value 0x0102 with 2 bytes gives [0x02, 0x01].
            for (int i = 0; i < bytes; i++)
            {
                _value[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public GF2Element(GF2Element other)
        {
            _value = new byte[other._value.Length];
            // Power needs this copy, because Multiply mutates its receiver while e is read as the
            // factor.
            Array.Copy(other._value, _value, _value.Length);
        }

        public GF2Element Add(GF2Element term)
        {
            // c[X] + e[X] = c[0]+e[0], c[1]+e[1], c[2]+e[2], ...

            for (int i = 0, l = _value.Length; i < l; i++)
            {
                // In GF(2), addition is XOR. The term must be at least as long as this element.
                _value[i] ^= term.Value[i];     // Addition is so easy, when you just XOR...
            }

            return this;
        }

        public GF2Element Multiply(GF2Element factor)
        {
            int blocksize = _value.Length;
            byte[] val = factor.Value;

            // Before factor bit k is tested, mpy holds this element times X^k.
            byte[] mpy = new byte[blocksize];       // goes from c[X]*2^j
            byte[] result = new byte[blocksize];    // accumulator

            Array.Copy(_value, mpy, blocksize);

            for (int i = 0; i < blocksize; i++)
            {
                byte vi = val[i];

                // Walking each byte from msb to lsb follows the coefficient order X^0, X^1, and so
                // on.
                for (int j = 7; j >= 0; j--)        // from msb ... to lsb
                {
                    if ((vi & (1 << j)) != 0)
                    {
                        Xor(result, mpy);
                    }
                    // (msb(mpy)==1)? Multiply mpy by X and subtract modpoly*(*)
                    bool lost = (mpy[blocksize - 1] & 0x1) != 0;
                    // The bit that falls off the end is the coefficient of X^127. Times X it
                    // becomes X^128, which reduces to 1+X+X^2+X^7; XOR with 0xE1 in byte 0 applies
                    // that.
                    ShiftRight(mpy);
                    if (lost)
                    {
                        mpy[0] ^= 0xE1;
                    }
                }
            }
            // The product is copied into the existing buffer, not swapped in, so any array shared
            // through the constructor sees it.
            Array.Copy(result, _value, blocksize);

            return this;
        }

        public static GF2Element Power(GF2Element e, int power)
        {
            GF2Element result = new GF2Element(e);

            // For power 3, the copy is multiplied by e twice. For power 1 or less, a copy of e is
            // returned.
            for (int i = 1; i < power; i++)
            {
                result = result.Multiply(e);
            }

            return result;
        }

        public static GF2Element Zero(int blocksize)
        {
            return new GF2Element(0, blocksize);
        }

        private static void MultiplyBlock(byte[] block, byte[] val)
        {
            byte[] mpy = new byte[16];       // goes from c[X]*2^j
            byte[] result = new byte[16];    // accumulator

            Array.Copy(block, mpy, 16);

            for (int i = 0; i < 16; i++)
            {
                byte vi = val[i];

                for (int j = 7; j >= 0; j--)    // from msb ... to lsb
                {
                    if ((vi & (1 << j)) != 0)
                    {
                        Xor(result, mpy);
                    }
                    // (msb(mpy)==1)? Multiply mpy by X and subtract modpoly*(*)
                    bool lost = (mpy[15] & 0x1) != 0;

                    ShiftRight(mpy);

                    if (lost)
                    {
                        mpy[0] ^= 0xE1;
                    }
                }
            }

            Array.Copy(result, 0, block, 0, 16);
        }

        private static void ShiftRight(byte[] block)
        {
            // The low bit of each byte is carried into the high bit of the next byte, and byte 0
            // gets 0.
            for (int i = 0, carry = 0;;)
            {
                byte b = block[i];
                
                block[i] = (byte)((b >> 1) | carry);

                if (++i == 16) 
                    break;

                carry = (b << 7);
            }
        }

        private static void Xor(byte[] block, byte[] val)
        {
            for (int i = 15; i >= 0; i--)
            {
                block[i] ^= val[i];
            }
        }
    }
}
