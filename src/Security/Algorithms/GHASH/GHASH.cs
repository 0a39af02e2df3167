/*
 * Computes the GCM GHASH value: a 128-bit accumulator is XORed with each 16-byte block and then
 * multiplied by the hash key H in GF(2^128). GHASHRoot takes H from a key buffer. Authentication
 * data goes straight in as zero-padded blocks, while content written through Write is held in a
 * 16-byte partial block, so it can arrive in pieces of any size. ComputeTag flushes the last
 * partial block, adds a block holding both bit lengths and returns the accumulator, XORed with a
 * mask if one is given. Authentication data must be written before any content, since content
 * blocks reach the accumulator as soon as they fill.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common;

namespace Security.Algorithms.GHASH
{
    /// <summary>
    /// A 128-bit field element kept as two words: _value1 holds bytes 0-7 and _value0 holds bytes
    /// 8-15, each read big-endian, so the top bit of the first byte is the leftmost bit of the GCM
    /// bit string. Add and Multiply change this instance and return it.
    /// </summary>
    public class GF128Element
    {
        internal ulong _value0;
        internal ulong _value1;
        public byte[] Value => GetBytes();

        /// <summary>
        /// Even indexes give the low word (bytes 8-15) and odd indexes give the high word; Multiply
        /// uses index 1 and then 0 to walk the bits from first to last.
        /// </summary>
        public ulong this[int index] => (index%2 == 0) ? _value0 : _value1;

        /// <summary>
        /// Reads count bytes from offset and pads with zeros to 16 bytes; with count 3 the element
        /// is b0 b1 b2 followed by 13 zero bytes. A count above 16 reads only the first 16.
        /// </summary>
        public GF128Element(byte[] buffer, int offset = 0, int count = 16)
        {
            var e = new ByteArrayEnumerator(buffer, offset, count, 16).GetBytes().GetEnumerator();

            _value1 = UInt64FromBytes(e);
            _value0 = UInt64FromBytes(e);
        }

        /// <summary>
        /// All-zero element, which is the starting value of the accumulator.
        /// </summary>
        public GF128Element() : this(new byte[0], 0, 0)
        {
        }

        private byte[] GetBytes()
        {
            var  bytes = new byte[16];
            UInt64ToBytes(_value1, bytes, 0);
            UInt64ToBytes(_value0, bytes, 8);
            return bytes;
        }

        public override string ToString()
        {
            return $"GF128({GetBytes().ToHex()})";
        }

        /// <summary>
        /// Consumes eight bytes, shifting each one in at the bottom, so bytes 01 02 .. 08 become
        /// 0x0102030405060708. The MoveNext result goes unchecked because the enumerator always
        /// yields 16 bytes.
        /// </summary>
        private static ulong UInt64FromBytes(IEnumerator<byte> bytes)
        {
            var v = 0ul;
            for(int l = 0; l < 8; l++)
            {
                bytes.MoveNext();
                byte b = bytes.Current;
                v = (v<<8) | b;
            }
            return v;
        }

        /// <summary>
        /// Inverse of UInt64FromBytes: the low byte goes to the last position, which gives
        /// big-endian order at offset.
        /// </summary>
        private static void UInt64ToBytes(ulong v, byte[] buffer, int offset)
        {
            for(int l = 7; l >= 0; l--)
            {
                buffer[offset + l] = (byte) v;
                v = v >> 8;
            }
        }

        /// <summary>
        /// Addition in GF(2^128) is XOR of both words, and the result replaces this element.
        /// </summary>
        public GF128Element Add(GF128Element e)
        {
           _value0 ^= e._value0;
           _value1 ^= e._value1;

           return this;
        }

        /// <summary>
        /// Shift-and-add multiplication: for each bit of e, from the first (top bit of the high
        /// word) to the last, it adds the running V to Z when the bit is set and then divides V by
        /// x, which shifts the 128-bit value right by one. It reads only copies of this element's
        /// words until the end, so x.Multiply(x) also works.
        /// </summary>
        public GF128Element Multiply(GF128Element e)
        {
            var z0 = 0ul;
            var z1 = 0ul;
            var v0 = _value0;
            var v1 = _value1;

            for(int w = 1; w >= 0; w--)
            {
                var y = e[w];
                
                for(int l = 63; l >= 0; l--)
                {
                    var b = (y & (1ul<<l));
                    if(b != 0)
                    {
                        z0 ^= v0;
                        z1 ^= v1;
                    }
                    // The bit shifted out of the last position decides whether to reduce, and the
                    // top bit of the low word receives the lowest bit of the high word, so the
                    // shift spans both words.
                    var fd = ((v0 & 1ul) != 0);
                    var f  = ((v1 & 1ul) << 63);
                    v1 >>= 1;
                    v0 = (v0>>1)|f;
                    if(fd)
                    {
                        // Reduction by the field polynomial: XORing 0xE1 into the first byte folds
                        // the lost x^128 term back in, using GCM's reflected bit order.
                        v1 ^= 0xe100000000000000ul;
                    }
                }
            }

            _value0 = z0;
            _value1 = z1;

            return this;
        }

        /// <summary>
        /// Yields exactly limit bytes: the first count bytes come from the buffer and the rest are
        /// zeros.
        /// </summary>
        private class ByteArrayEnumerator
        {
            private readonly byte[] _buffer;
            private readonly int _offset;
            private readonly int _count;
            private readonly int _limit;

            public ByteArrayEnumerator(byte[] buffer, int offset, int count, int limit)
            {
                _buffer = buffer;
                _offset = offset;
                _count = count;
                _limit = limit;
            }

            public IEnumerable<byte> GetBytes()
            {
                int position = 0;
                while(position < _limit)
                {
                    if(position < _count)
                    {
                        yield return _buffer[_offset + (position++)];
                    }
                    else
                    {
                        yield return 0;
                    }
                }
                yield break;
            }
        }
    }

    /// <summary>
    /// Derived constructors must call Initialize before any block is accumulated, because _a stays
    /// null until then, and they must supply H.
    /// </summary>
    public abstract class GHASHBase
    {
        private GF128Element _a;
        private int _blockcount;
        /// <summary>
        /// Holds content bytes until a full 16-byte block is available; _partialcount is the number
        /// of bytes filled.
        /// </summary>
        private readonly byte[] _partial = new byte[16];
        private int _partialcount;
        /// <summary>
        /// Counts content bytes only, not authentication data; ComputeTag turns this count into
        /// bits.
        /// </summary>
        protected long _contentlength;
        public abstract GF128Element H {get;}
 
        public GF128Element Accumulator => _a;
        public int BlockSize => 128 / 8;
        public int BlockCount => _blockcount;
        public long ContentLength => _contentlength;
        public byte[] Value => _a.Value;

        public GHASHBase()
        {
        }

        public void Write(byte[] data)
        {
            AccumulateContent(data, 0, data.Length);
            AccumulateContentLength(data.Length);
        }

        public void Write(byte[] data, int offset, int count)
        {
            AccumulateContent(data, offset, count);
            AccumulateContentLength(count);
        }

        public void Write(Interfaces.Algorithms.IGHASHChild other)
        {
            var child = (GHASHBase) other;
            if(child is null) throw new ArgumentNullException();

            AccumulateChild(child.Accumulator, child.BlockCount);
            _contentlength += child.ContentLength;
        }

        protected void Initialize()
        {
            _a = new GF128Element();
        }

        /// <summary>
        /// Splits a section into blocks without touching the partial buffer: 20 bytes become one
        /// full block plus one block of 4 bytes and 12 zeros, and an empty section adds nothing.
        /// </summary>
        protected void AccumulateDataSection(byte[] data, int offset, int count)
        {
            int b = count;
            int g = BlockSize;
            int c;

            for(c = 0; (c+g) <= b; c+=g)
            {
                Accumulate(new GF128Element(data, offset + c, g));
            }

            if(c < b)
            {
                Accumulate(new GF128Element(data, offset + c, b-c));
            }
        }

        /// <summary>
        /// Copies in pieces that fit the partial buffer and accumulates each block as it fills.
        /// With 5 bytes already held and 30 written, 11 bytes complete the block, 16 form the next
        /// block, and 3 stay held.
        /// </summary>
        private void AccumulateContent(byte[] data, int offset, int count)
        {
            while(count > 0)
            {
                int n = Math.Min(BlockSize - _partialcount, count);
                Array.Copy(data, offset, _partial, _partialcount, n);
                _partialcount += n;
                offset += n;
                count -= n;
                if(_partialcount == BlockSize)
                {
                    Accumulate(new GF128Element(_partial, 0, BlockSize));
                    _partialcount = 0;
                }
            }
        }

        /// <summary>
        /// Pads the held bytes with zeros to form a final block; it runs before the length block so
        /// that the content comes first.
        /// </summary>
        protected void FlushContent()
        {
            if(_partialcount > 0)
            {
                Accumulate(new GF128Element(_partial, 0, _partialcount));
                _partialcount = 0;
            }
        }

        private void AccumulateContentLength(int length)
        {
            _contentlength += length;
        }

        /// <summary>
        /// One GHASH step, A = (A xor C) * H. Add changes the accumulator element itself, while H
        /// is only read.
        /// </summary>
        protected void Accumulate(GF128Element c)
        {
           _a = _a.Add(c).Multiply(H); 
           _blockcount++;
        }

        protected void AccumulateChild(GF128Element e, int blocks)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Accumulates its own blocks from zero under the parent's H; GHASHRoot.CreateChild creates it.
    /// </summary>
    class GHASHChild : GHASHBase, Interfaces.Algorithms.IGHASHChild
    {
        private readonly GHASHRoot _parent;

        public override GF128Element H => _parent.H;

        public GHASHChild(GHASHRoot parent)
        {
            _parent = parent;
            Initialize();
        }
    }

    public static class GHASHFactory
    {
        public static Interfaces.Algorithms.IGHASH Create(byte[] k) => new GHASHRoot(k);
    }

    public class GHASHRoot : GHASHBase, Interfaces.Algorithms.IGHASH, Interfaces.Algorithms.IGHASHChild
    {
        private readonly GF128Element    _h;
        private long _authdatalength;
        public override GF128Element H => _h;

        /// <summary>
        /// h must hold at least 16 bytes, since all 16 are read from it.
        /// </summary>
        public GHASHRoot(byte[] h)
        {
            _h = new GF128Element(h, 0, BlockSize);
            Initialize();
        }

        public Interfaces.Algorithms.IGHASHChild CreateChild() => new GHASHChild(this);

        /// <summary>
        /// Null counts as empty. Each call sets the recorded length to the length of this call's
        /// data.
        /// </summary>
        public void WriteAuthenticationData(byte[] data)
        {
            data = data ?? new byte[0];
            AccumulateDataSection(data, 0, data.Length);
            _authdatalength = data.Length;
        }

        /// <summary>
        /// Each call flushes and then adds a new length block, so a second call gives a different
        /// result. The final block holds two 64-bit big-endian bit counts: 20 bytes of
        /// authentication data and 33 bytes of content give 160 (0xA0) and 264 (0x0108).
        /// </summary>
        public byte[] ComputeTag(byte[] ktag)
        {
           FlushContent();
           var ac = new byte[BlockSize];

           // BitConverter gives host byte order, so the reversal yields big-endian on
           // little-endian hosts.
           System.Array.Copy(
              System.BitConverter.GetBytes(
                 _authdatalength*8).Reverse().ToArray(), 0, ac, 0, 8);

           System.Array.Copy(
              System.BitConverter.GetBytes(
                 ContentLength*8).Reverse().ToArray(), 0, ac, 8, 8);

           Accumulate(new GF128Element(ac, 0, BlockSize));

           byte[] t = (byte[]) Accumulator.Value.Clone();

           // Without a mask, the raw GHASH value is returned.
           if(ktag != null)
           {
               t.Xor(ktag);
           }

           return t;
        }
    }
}
