/*
 * Two certificates count as equal when their certificate hashes match byte for byte, and the hash
 * code comes from that same hash.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Common;

namespace DORLERIA.Security
{
	public class CertificateComparer : IEqualityComparer<X509Certificate2>
	{
		public bool Equals(X509Certificate2 x, X509Certificate2 y)
		{
			return (ByteArrayComparer.CompareS(x.GetCertHash(), y.GetCertHash()) == 0);
		}

		public int GetHashCode(X509Certificate2 obj)
		{
			return ByteArrayComparer.GetHashCodeStatic(obj.GetCertHash());
		}
	}
}
