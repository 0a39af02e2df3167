/*
 * Reads parts of an X509Certificate2 by parsing its raw DER bytes with fixed child indexes: in the
 * tbsCertificate, index 3 is the issuer, 5 the subject and 6 the subject public key info, which
 * holds when the explicit [0] version comes first, as ToBeSigned.ToNode writes it. The name
 * helpers build a DistinguishedName from the subject.
 */
namespace Security.X509
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using Common;
	using global::Serialization.BER;

	using Security.X500;
	using Security.Converters;

	/// <summary>
	/// Provides extension methods for CAPI x509 certificates (type "X509Certificate2").
	/// </summary>
	public static class X509Certificate2Extensions4771
	{
		public static byte[] GetKeyIdentifier(this X509Certificate2 cert)
		{
			// Hashes the whole encoded subject public key info, tag and length included, whereas
			// GetSubjectKeyIdentifier hashes only the key bits inside its BIT STRING, so the two
			// results differ for the same certificate.
			return
			(
				BERNode.Parse(cert.RawData).Nodes
				[0].Nodes
				[6].GetOuterBytes()
			).ToSHA1();
		}


		public static string GetContingentName(this X509Certificate2 cert, bool nothrow = false)
		{
			DistinguishedName dname = new DistinguishedName(cert.SubjectName.RawData);

			string contingentName = dname.GetFirstOccurenceOf("O");
			// An empty value is treated as missing, so with nothrow set both cases return null.
			if (string.IsNullOrEmpty(contingentName))
			{
				if (nothrow == false)
				{
					throw new ApplicationException("E4762-05: contingent name not present in certificate.");
				}
				contingentName = null;
			}

			return contingentName;
		}


		public static string GetPrincipalName(this X509Certificate2 cert)
		{
			return DistinguishedNameConverter.ConvertToPrincipalName(
				new DistinguishedName(cert.SubjectName.RawData));
		}


		public static string GetQualifiedUserName(this X509Certificate2 cert)
		{
			// Only fully (self-) qualify the username if the certificate
			// is self-signed, i.e. it is acting as the certificate authority.

			bool qualify = cert.Subject == cert.Issuer;

			string ret;

			string presented_username = cert.GetPrincipalName();
			if (qualify)
			{
				// For example, a self-signed certificate for name yields name/ followed by the
				// Base32 key identifier, while one from another issuer yields just name.
				ret = presented_username + "/" + cert.GetKeyIdentifier().ToBase32();
			}
			else
			{
				ret = presented_username;
			}

			return ret;
		}


		public static byte [] GetSubjectPublicKey(this X509Certificate2 cert)
		{
			return BERNode.Parse(cert.RawData).Nodes[0].Nodes[6].GetOuterBytes();
		}


		public static byte [] GetSubjectKeyIdentifier(this X509Certificate2 cert)
		{
			return BERNode.Parse(cert.RawData).Nodes[0].Nodes[6].Nodes[1].GetBitString().ToSHA1();
		}


		public static BERNode GetCertificateName(this X509Certificate2 cert, bool issuer)
		{
			return BERNode.Parse(cert.RawData).Nodes[0].Nodes[issuer == true ? 3 : 5];
		}
	}
}
