using System;
using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// Compares byte arrays by content, for dictionaries, sets and sorting of digests and keys.
	/// Null sorts before any array; a shorter array sorts before a longer one, arrays of equal
	/// length byte by byte.
	/// </summary>
	public class ByteArrayComparer : IEqualityComparer<byte[]>, IComparer<byte[]>
	{
		public static readonly ByteArrayComparer Instance = new ByteArrayComparer();

		public static int CompareS(byte[] x, byte[] y)
		{
			if (x == null || y == null)
			{
				return (x == null ? 0 : 1) - (y == null ? 0 : 1);
			}

			if (x.Length != y.Length)
			{
				return x.Length < y.Length ? -1 : 1;
			}

			return x.AsSpan().SequenceCompareTo(y);
		}

		public static int GetHashCodeStatic(byte[] obj)
		{
			if (obj == null)
			{
				return 0;
			}

			var hash = new HashCode();
			hash.AddBytes(obj);
			return hash.ToHashCode();
		}

		public int Compare(byte[] x, byte[] y)
		{
			return CompareS(x, y);
		}

		public bool Equals(byte[] x, byte[] y)
		{
			return CompareS(x, y) == 0;
		}

		public int GetHashCode(byte[] obj)
		{
			return GetHashCodeStatic(obj);
		}
	}
}
