/*
 * Maps key identifier strings to X.509 certificates, with lookup and insertion.
 */
using System.Security.Cryptography.X509Certificates;


namespace BRIVOTEC.Security.Abstract
{
	public interface ICertificateKeyMap
	{
		X509Certificate2 Lookup(string keyid);
		bool Insert(X509Certificate2 cert);
	}
}
