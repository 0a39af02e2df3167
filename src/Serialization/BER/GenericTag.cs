/*
 * Base for tags whose identity is their encoded octets. Equals compares the GetBytes output of
 * both tags through ByteArrayComparer.CompareS, and GetHashCode folds the same octets, so equal
 * tags hash alike and tags can serve as dictionary keys. The == and != operators treat two nulls
 * as equal and one null as unequal before calling Equals.
 */
using System;
using Common;

namespace Serialization.BER
{
    public abstract class GenericTag
    {
        public abstract byte[] GetBytes();

        public override int GetHashCode()
        {
            int result = 0;
            var bytes = GetBytes();

            for (int i = 0; i < bytes.Length; i++)
            {
                // Doubles the running value and adds each octet; for 0x9F 0x22 this gives 159,
                // then 318 + 34 = 352. GetBytes runs on every call.
                result = (result << 1) + bytes[i];
            }

            return result;
        }

        public override bool Equals(Object obj)
        {
            byte[] thisbytes, otherbytes;
            bool result = false;
            // Any object that is not a GenericTag, null included, compares unequal.
            GenericTag other = obj as GenericTag;

            if (other != null)
            {
                thisbytes = this.GetBytes();
                otherbytes = other.GetBytes();
                result = (ByteArrayComparer.CompareS(thisbytes, otherbytes) == 0);
            }

            return result;
        }

        public static bool operator ==(GenericTag x, GenericTag y)
        {
            return GenericTag.EqualsS(x, y);
        }

        public static bool operator !=(GenericTag x, GenericTag y)
        {
            return !GenericTag.EqualsS(x, y);
        }

        private static bool EqualsS(GenericTag a, GenericTag b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Equals(b);
        }
    }
}
