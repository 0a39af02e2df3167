using System;
using System.Collections.Generic;

namespace Serialization.BER
{
	/// <summary>
	/// Holds the BER content octets of an object identifier. The constructor copies the input, so
	/// later changes to the caller's array do not affect it. Empty input throws.
	/// </summary>
	public class ObjectIdentifier
	{
		private byte[] _bytes;

		public ObjectIdentifier(byte[] bytes)
		{
			if (bytes.Length == 0)
				throw new BERException("object identifier invalid", null);
			_bytes = new byte[bytes.Length];
			bytes.CopyTo(_bytes, 0);
		}

		public override string ToString()
		{
			long value = 0;
			// The first octet packs the first two arcs as 40*X+Y. For example, 42 prints as "1.2".
			string s = (_bytes[0] / 40).ToString() + '.' + (_bytes[0] % 40).ToString();
			for(int i=1; i<_bytes.Length; i++)
			{
				// Each later octet adds seven bits, and a set high bit means more octets follow.
				// For example, 0x86 0x48 gives (6<<7)+0x48 = 840.
				value = (value << 7) + (_bytes[i] & 0x7F);
				if((0x80 & _bytes[i])==0)
				{
					s += '.' + value.ToString();
					value = 0;
				}
			}
			return s;
		}

		/// <summary>
		/// Orders by encoded length first, then byte by byte. This is not numeric arc order. Equals
		/// depends on this returning 0 only for identical bytes.
		/// </summary>
		public int CompareTo(ObjectIdentifier other) => Utility.ByteArrayCompare(_bytes, other._bytes);

		public int CompareTo(string argument) => StringComparer.InvariantCultureIgnoreCase.Compare(ToString(), argument);

		public override int GetHashCode()
		{
			// Depends only on _bytes, so it agrees with Equals.
			int result = 1234567;
			foreach(byte b in _bytes)
			{
				result <<= 3;
				result += b;
			}
			return result;
		}

		public override bool Equals(object obj)
		{
			// not equal if object is null or invalid
			var other = obj as ObjectIdentifier;
			if(other == null) return false;

			// ignore difference between object types and use value equality
			return this.CompareTo(other) == 0;
		}

		public static bool operator==(ObjectIdentifier a, ObjectIdentifier b)
		{
			// same object
			if((object)a==(object)b) return true;

			// not equal if only one of them is null
			if((object)a==null || (object)b==null) return false;

			// ignore difference between object types and use value equality
			return a.Equals(b);
		}

		public static bool operator!=(ObjectIdentifier a, ObjectIdentifier b)
		{
			return !(a==b);
		}

		public static ObjectIdentifier Parse(string text)
		{
			// [1] 8.1.4 Subsequent subidentifier octets contain seven-bit binary segment of actual identifier.
			// [1] so we encode 8-byte-wide numbers and cut it to size later
			byte[] bytes = new byte[128];
			byte[] reversalBytes = new byte[16];
			int phase = 0;
			int index = 0;
			// Dots and spaces both separate arcs, and empty entries are dropped, so "1..2" parses
			// like "1.2".
			string[] values = text.Split(new char[] { '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			foreach(string value in values)
			{
				long arg = System.Int64.Parse(value);
				switch(phase)
				{
				// 8.1.4 first byte is computed from first argument
				case 0:
					if(arg>2)
						throw new BERException("E4575-28: object identifier element invalid", null);
					// The index advances only after the second arc. Text with a single arc
					// therefore yields zero bytes, and the constructor throws.
					bytes[index] = (byte) (arg * 40);
					phase = 1;
					break;
				// 8.1.4 second byte is computed from first and second argument
				case 1:
					if(arg>=40)
						throw new BERException("E4575-29: object identifier element invalid", null);
					bytes[index] += (byte) arg;
					phase = 2;
					++index;
					break;
				// 8.1.4 three-or-more-byte cases are encoded the same way
				case 2:
				default:
					int rindex = 0;
					do
					{
						// Emits seven-bit groups least significant first. Every group but the
						// first emitted gets 0x80. They are then written in reverse, so 840
						// becomes 0x86 0x48.
						byte b = (byte) (arg&0x7F);
						arg >>= 7;
						if(0<rindex) b |= 0x80;
						reversalBytes[rindex++] = b;
					}
					while(0<arg);
					while(0<rindex)
					{
						rindex--;
						bytes[index++] = reversalBytes[rindex];
					}
					break;
				}
			}

			var result = new byte[index];
			Array.Copy(bytes, 0, result, 0, index);
			return new ObjectIdentifier(result);
		}

		/// <summary>
		/// Any exception, including format or overflow, becomes null.
		/// </summary>
		public static ObjectIdentifier TryParse(string text)
		{
			try
			{
				return Parse(text);
			}
			catch(Exception)
			{
				return null;
			}
		}

		public static ObjectIdentifier CreateNew()
		{
			Guid guid = Guid.NewGuid();
			var b = guid.ToByteArray();
			
			// The GUID bytes become five arcs of 4, 2, 2, 2 and 6 bytes. The widest is 48 bits, so
			// each fits in a long.
			string text = "1.2.840.113556.1.8000.2554."
				+ ExtractInt64(b, 0, 4).ToString() + "."
				+ ExtractInt64(b, 4, 2).ToString() + "."
				+ ExtractInt64(b, 6, 2).ToString() + "."
				+ ExtractInt64(b, 8, 2).ToString() + "."
				+ ExtractInt64(b, 10, 6).ToString();

			return Parse(text);
		}

		// b[0] is the most significant byte
		private static long ExtractInt64(byte[] bytes, int offset, int length)
		{
			long result = 0;
			for(int i=0; i<length; i++)
			{
				// Big-endian: {0x01, 0x02} gives 258.
				result = (result << 8) + bytes[offset+i];
			}
			return result;
		}

		/// <summary>
		/// Returns the internal array, not a copy. Changing it changes equality and the hash code.
		/// </summary>
		public byte[] GetBytes() => _bytes;
	}
}
