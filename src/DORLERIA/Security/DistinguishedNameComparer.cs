/*
 * Compares distinguished names by their encoded bytes, so two names with the same text but a
 * different encoding compare as unequal. Hash codes are computed from the same bytes, which keeps
 * them consistent with equality.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Common;

namespace DORLERIA.Security
{
	internal class DistinguishedNameComparer : IEqualityComparer<X500DistinguishedName>
	{
		#region Static interface

		public static bool AreEqual(X500DistinguishedName x, X500DistinguishedName y)
		{
			return x.RawData.SequenceEqual(y.RawData);
		}
		#endregion
		#region Implementation

		public bool Equals(X500DistinguishedName x, X500DistinguishedName y)
		{
			return x.RawData.SequenceEqual(y.RawData);
		}

		public int GetHashCode(X500DistinguishedName obj)
		{
			return ByteArrayComparer.GetHashCodeStatic(obj.RawData);
		}
		#endregion
	} // class DistinguishedNameComparer
}
