/*
 * Base for consensus keys. Subclasses supply the raw Bytes and an optional text form SKey. When
 * SKey is null, ToString falls back to a 20-character digest string. The bit vector is built
 * lazily on first access and cached, so Bytes must not change after that.
 */
using Common;
using BRIVOTEC.Consensus.Serialization;

namespace BRIVOTEC.Consensus.Data
{
    public abstract class ConsensusKey
    {
        private readonly Lazy<int[]> _bits;

        protected ConsensusKey()
        {
            _bits = new Lazy<int[]>(GetBits);
        }
        public abstract string SKey { get; }
        public abstract byte[] Bytes { get; }

        public int[] Bits => _bits.Value;
        public override string ToString()
        {
            return SKey ?? DigestFormatter.To20String(Bytes);
        }

        public string To7String()
        {
            return DigestFormatter.To7String(Bytes);
        }
        public string To20String()
        {
            return DigestFormatter.To20String(Bytes);
        }

        private int[] GetBits()
        {
            var output = new int[Bytes.Length * 8];
            var bytes = Bytes;
            for (var i = 0; i < bytes.Length; ++i)
            {
                var octet = bytes[i];
                for (var j = 0; j < 8; ++j)
                {
                    // Bits run least significant first within each byte and are mapped to +1 or -1
                    // instead of 1 or 0. For example, byte 0x05 yields 1, -1, 1, -1, -1, -1, -1,
                    // -1.
                    output[8 * i + j] = (octet & (1 << j)) != 0 ? 1 : -1;
                }//for j
            }//for i
            return output;
        }//GetBits
    }//class ConsensusKey
}
