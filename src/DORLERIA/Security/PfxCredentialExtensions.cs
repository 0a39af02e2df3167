using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using Common.X509;
using Serialization.BER;
using Security.Context;
using Security.P4661;
using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
	/// <summary>
	/// Provides extension methods for <c>X509Certificate2</c>, with a focus on DORLERIA credentials.
	/// </summary>
	public static class PfxCredentialExtensions
	{
		/// <summary>
		/// The value of the id-ad-caIssuers access method as defined in RFC 5280 that is used to define URI of the certificate issuer.
		/// </summary>
		public const String CaIssuersOID = "1.3.6.1.5.5.7.48.2";

		/// <summary>
		/// Locates the <see cref="P4661CertificateExtension"/> in this certificate.
		/// </summary>
		/// <param name="certificate"></param>
		/// <returns>An instance of <c>DORLERIAExtension</c> read from <paramref name="certificate"/>, or <c>null</c> if this certificate did not contain <c>DORLERIAExtension</c>.</returns>
		public static P4661CertificateExtension GetDORLERIACertExtension(this X509Certificate2 certificate)
		{
			P4661CertificateExtension dorleria = null;
			X509Extension x = (from e in certificate.Extensions.Cast<X509Extension>()
							   where e.Oid.Value == "1.3.6.1.4.1.64584.4994.1"
							   select e).FirstOrDefault();
			if (x != null)
			{
				// A present extension can still yield null if TryParse rejects its contents.
				dorleria = P4661CertificateExtension.TryParse(x.RawData);
			}

			return dorleria;
		}

		/// <summary>
		/// Constructs an array of URIs from the <paramref name="security"/> context.
		/// </summary>
		/// <param name="security">A security context to read values from.</param>
		/// <returns>An array of URIs, possibly empty. <c>R5142-13</c></returns>
		public static IEnumerable<String> GetRepositoryURIs(this ISecurityContext security)
		{
			IEnumerable<String> retval;
			var c = security.GetX509Certificate2(false);
			if (c != null) retval = c.GetRepositoryURIs();
			else retval = new String[0];
			return retval;
		}

		/// <summary>
		/// Constructs an array of URIs from the <paramref name="certificate"/>.
		/// </summary>
		/// <param name="certificate">The certificate from which to extract a repository URI.</param>
		/// <returns></returns>
		public static IEnumerable<String> GetRepositoryURIs(this X509Certificate2 certificate) 
		{
			IEnumerable<String> retval;
			var dorleria = certificate.GetDORLERIACertExtension();
			// ToArray takes a snapshot of the locations at this moment.
			if (dorleria != null) retval = dorleria.RepositoryLocations.ToArray();
			else retval = new String[0];
			return retval;
		}

		/// <summary>
		/// Attempts to retrieve all certificates from the specified security context.
		/// </summary>
		/// <param name="security">The security context whose certificates are retrieved.</param>
		/// <returns>An array of certificates, which <b>should</b> contain the value in <c>Certificate</c> and all values in <c>CertificateChain</c>.</returns>
		/// <exception cref="NotSupportedException">raised if <paramref name="security"/> does not support retrieval of certificates. <c>E4688-04</c></exception>
		public static X509Certificate2Collection GetX509CertificateCollection(this ISecurityContext security)
		{
			if (security is PfxSecurityCredential pr)
			{
				return pr.AllCertificates;
			}

			throw new NotSupportedException("E4688-04: credential [" + security + "] was not supported.");
		}

		/// <summary>
		/// Gets the SHA1 fingerprint value for the end-entity certificate.
		/// </summary>
		/// <param name="security"></param>
		/// <returns></returns>
		public static byte[] GetCertHash(this ISecurityContext security)
		{
			// Null when there is no end certificate, without throwing.
			return security.EndCertificate?.GetCertHash();
		}

		/// <summary>
		/// Gets the SHA1 fingerprint value for the end-entity certificate.
		/// </summary>
		/// <param name="security"></param>
		/// <returns></returns>
		public static string GetCertHashString(this ISecurityContext security)
		{
			String retval = null;
			// The false argument is passed through as given. A null result becomes a null hash
			// string rather than an exception.
			var c = security.GetX509Certificate2(false);
			if (c != null) retval=c.GetCertHashString();
			return retval;
		}

		/// <summary>
		/// Loads all information about the credential specified component to a structure.
		/// </summary>
		/// <param name="credential">Source of information about the certificates.</param>
		/// <returns></returns>
		public static SecurityStatusResult GetSecurityStatus(this ISecurityContext credential)
		{
			return new SecurityStatusResult()
			{
				KeyID = credential.KeyIdentifier,
				UserName = credential.UserName,
				RepositoryURI = GetRepositoryURIs(credential).FirstOrDefault(),
				HasPrivateKey = credential.HasPrivateKey,
				CertHashString = GetCertHashString(credential),
			};
		}

		/// <summary>
		/// Re-imports the certificate with its private key through a PFX export protected by a random password.
		/// </summary>
		/// <param name="credcert">The certificate to re-import.</param>
		/// <param name="exportable">If true bit <c>X509KeyStorageFlags.Exportable</c> will be set.</param>
		/// <returns>A new instance of certificate if <paramref name="credcert"/> has a private key; otherwise <paramref name="credcert"/> itself.</returns>
		public static X509Certificate2 ReloadWithPrivateKey(this X509Certificate2 credcert, bool exportable = false)
		{
			if (credcert.HasPrivateKey)
			{
				var key_bytes = new byte[32];
				System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(key_bytes);
				// Base32 text keeps the random password to plain characters so the export and
				// re-import agree on it byte for byte.
				String code = key_bytes.ToBase32();

				// The export/import round trip yields a new certificate instance with its own key
				// container, separate from the one held by the caller.
				var tripped = credcert.Export(X509ContentType.Pfx, code);
				// PersistKeySet keeps the key after the new object is disposed; without Exportable
				// the reloaded key cannot be exported again.
				var secure_flags = X509KeyStorageFlags.PersistKeySet;
				secure_flags |= exportable ? X509KeyStorageFlags.Exportable : 0;
				credcert = new X509Certificate2(tripped, code, secure_flags);
			}
			return credcert;
		}

		/// <summary>
		/// Determines whether this certificate is an end-entity certificate.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		/// <remarks>
		/// Tries to determine status based on <c>BasicConstraints</c> first, then on whether the certificate is self-signed, then on <c>KeyUsage</c>.
		/// </remarks>
		public static bool IsEndEntity(this X509Certificate2 cert)
		{
			bool? isca = null;
			foreach (var e in cert.Extensions)
			{
				if (e.Oid.Value == "2.5.29.19")
				{
					var c = (X509BasicConstraintsExtension)e;
					isca = c.CertificateAuthority;
					break;
				}
			}

			// An explicit BasicConstraints decision is final; the self-signed and KeyUsage checks
			// below run only when that extension is absent.
			if (isca == true)
			{
				return false;
			}
			else if (isca == false)
			{
				return true;
			}
			else if (CommonX509Methods.IsSelfSigned(cert))
			{
				return false;
			}
			else if (cert.HasKeyCertSign())
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Detects whether the current certificate has the <c>X509KeyUsageFlags.KeyCertSign</c> bit asserted.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		public static bool HasKeyCertSign(this X509Certificate2 cert)
		{
			foreach (var e in cert.Extensions)
			{
				if (e.Oid.Value == "2.5.29.15")
				{
					// Only the first KeyUsage extension is consulted; absence of the extension
					// means false.
					return ((X509KeyUsageExtension)e).KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign);
				}
			}

			return false;
		}

		/// <summary>
		/// Extracts a user-name from the contents of the certificate.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">raised if a user-name cannot be extracted from the certificate.</exception>
		public static String ExtractUserName(this X509Certificate2 c)
		{
			var alt_names = c.GetSubjectAlternateNames()
				.ToList();
			if (alt_names.Count == 0)
			{
				// Falls back to the subject DN only when no usable alt-name exists;
				// ExtractCommonName throws if the DN has neither a common name nor an e-mail
				// attribute.
				var dn = BERNode.Parse(c.SubjectName.RawData);
				alt_names.Add(ExtractCommonName(dn));
			}

			// By this point the list holds at least one entry, so the result is the first
			// alt-name, or the DN value when there are none.
			if (alt_names.Count == 0) throw new ArgumentException("R5087-17: unable to extract username from X.509 certificate.");
			return alt_names.First();
		}

		/// <summary>
		/// Attempts to extract a user-name from the certificate's subject alt-name extension.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public static IEnumerable<String> GetSubjectAlternateNames(this X509Certificate2 c)
		{
			foreach (var e in c.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "2.5.29.17"))
			{
				var ext = BERNode.Parse(e.RawData);
				foreach (var gn in ext.Nodes)
				{
					// Tags are compared as context-specific general-name choices; other name forms
					// such as URIs or directory names are skipped without error.
					if (gn.Tag == UniversalTags.CS1P)      // Email-Address
					{
						yield return gn.GetUTF8String();
					}
					else if (gn.Tag == UniversalTags.CS2P) // Machine-Name or Domain-Name
					{
						yield return gn.GetUTF8String();
					}
				}
			}
		}

		/// <summary>
		/// Extracts the SKI from the X509 extension when the extension is present.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		public static byte[] GetSKIFromExtension(this X509Certificate2 cert)
		{
			var v = cert.Extensions["2.5.29.14"];
			// The extension value is an OCTET STRING wrapping the identifier, so the inner value
			// is returned rather than RawData itself.
			return (v != null) ? BERNode.Parse(v.RawData).Value : null;
		}

		/// <summary>
		/// Extracts SKI from X509 extension, if present. Else returns SHA-1 fingerprint of the bit-string containing the public key.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		public static byte[] GetSKI(this X509Certificate2 cert)
		{
			// A present extension always wins, even when its value differs from the computed hash
			// of the key.
			return cert.GetSKIFromExtension() ?? cert.ComputeSKI();
		}

		/// <summary>
		/// Computes the SHA-1 fingerprint of the bit-string containing the public key.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		public static byte[] ComputeSKI(this X509Certificate2 cert)
		{
			var info = BERNode.Parse(cert.RawData).Nodes[0];
			// Element 6 of TBSCertificate is subjectPublicKeyInfo only when the explicit [0]
			// version field is present; that holds for v3 certificates, which is what carry
			// extensions. Element 1 of that sequence is the subjectPublicKey bit string.
			var item = info.Nodes[6];
			var spki = item.Nodes[1];
			byte[] n = spki.GetBitString();
			// The hash covers only the key bits, without the algorithm identifier or the
			// bit-string's unused-bits byte, matching the usual key-identifier method 1.
			return n.ToSHA1();
		}

		/// <summary>
		/// Parses a certificate PKI extension containing a sequence of AIA extensions.
		/// </summary>
		/// <param name="cert"></param>
		/// <param name="accessmethod"></param>
		/// <returns></returns>
		public static IEnumerable<String> GetAIALocations(this X509Certificate2 cert, String accessmethod = null)
		{
			// A null method falls back to caIssuers, so callers get issuer certificate locations
			// by default.
			accessmethod = accessmethod ?? CaIssuersOID;
			var aia = cert.Extensions["1.3.6.1.5.5.7.1.1"];
			if (aia != null)
			{
				var ext = BERNode.Parse(aia.RawData);
				foreach (var a in ext.Nodes)
				{
					// Each AccessDescription is a sequence of method OID then location; entries
					// for other access methods are skipped.
					if (a.Nodes[0].GetObjectIdentifier().ToString() == accessmethod)
					{
						// The location is read as text whatever GeneralName form it has, so a
						// non-URI location yields its raw bytes decoded as UTF-8.
						yield return a.Nodes[1].GetUTF8String();
					}
				}
			}
		}

		/// <summary>
		/// Retrieves the <c>SubjectName</c> with a length less than or equal to the stated value.
		/// </summary>
		/// <param name="cert"></param>
		/// <param name="maxlength"></param>
		/// <returns></returns>
		public static String GetTruncatedSubjectName(this X509Certificate2 cert, Int32 maxlength = 40)
		{
			var s = cert.Subject;
			s = s ?? String.Empty;
			// Long subjects are cut to maxlength - 3 characters plus "...", so the result is
			// exactly maxlength long; for example, a 50-character subject with the default 40
			// gives 37 characters then "...". maxlength must be at least 3 when truncation
			// happens.
			s = (maxlength < s.Length) ? s.Substring(0, maxlength - 3) + "..." : s;
			return s;
		}

		/// <summary>
		/// Gets a copy of the encoded subject-public-key-info value of this certificate.
		/// </summary>
		/// <param name="cert"></param>
		/// <returns></returns>
		public static byte[] GetSubjectPublicKey(this X509Certificate2 cert)
		{
			var root = BERNode.Parse(cert.RawData);
			var tbscert = root.Nodes[0];
			// Same index rule as ComputeSKI: position 6 assumes the version field is present. The
			// full TLV is returned, so the result includes the algorithm identifier.
			var spkic = tbscert.Nodes[6];
			return spkic.GetOuterBytes();
		}

		#region Display Formatting

		/// <summary>
		/// Prints a single-line description of the object.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string ToDebugString(this ISecurityContext s)
		{
			String retval = null;
			if (s != null)
			{
				// The X.509 list comes from GetX509CertificateCollection, so a context that is not
				// a PfxSecurityCredential throws NotSupportedException here instead of returning
				// text.
				retval = @"D5027-11: X.509 " + s.UserName + " [" + s.GetType().Name + "]:\n" + s.GetX509CertificateCollection().ToDebugString();
			}
			return retval;
		}

		/// <summary>
		/// Prints a description of the chain and the status of each of its elements.
		/// </summary>
		/// <param name="chain"></param>
		/// <returns></returns>
		public static string ToDebugString(this X509Chain chain)
		{
			StringBuilder buffer = new StringBuilder();
			// An empty ChainStatus yields a default element, so a chain with no errors reports its
			// default status value.
			var status = chain.ChainStatus.FirstOrDefault();
			buffer.AppendFormat(@"M4687-08: X.509 chain (status: {0}):", status.Status);
			foreach (var e in chain.ChainElements)
			{
				buffer.AppendLine();
				buffer.AppendFormat(@"D4811-19: " +
					e.Certificate.GetCertHashString() + @" " +
					e.Certificate.Subject.PadRight(36) + " " +
					e.ChainElementStatus.Select(s => @"[" + s.Status.ToString() + @"]: " + s.StatusInformation.Trim()).ToSeparatorList()
					);
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Displays an array of certificates for debugging purpose. (<c>I1674-06</c>, <c>M5105-15</c>, <c>R5015-02</c>)
		/// </summary>
		/// <param name="argument">The collection of certificates to display.</param>
		/// <returns></returns>
		public static String ToDebugString(this IEnumerable<X509Certificate2> argument)
		{
			StringBuilder buffer = new StringBuilder();
			if (argument != null)
			{
				foreach (var c in argument) 
				{
					if (0 < buffer.Length)
					{
						buffer.AppendLine();
					}
					buffer.AppendFormat(@"D4811-69: " +
						c.GetCertHashString() + @"|" +
						DigestFormatter.To20String(CommonX509Methods.GetOuterKeyIdentifier(c)) + @"|" +
						((c.Subject == c.Issuer) ? @"o" : @"-") + // Self-issued 'o'.
						(c.HasPrivateKey ? @"*" : @"-") + // Has-Key '*'.
						@"|" +
						GetAlgorithmName(c.GetKeyAlgorithm()).PadRight(3) + @"|" +
						c.NotBefore.ToString(@"yyyy-MM-dd") + @"|" +
						TruncateString(c.Subject, 40)
						);
				}
			}
			else
			{
				buffer.Append("R5006-02:NullArgument");
			}
			return buffer.ToString();
		}

		static String GetAlgorithmName(String oid) 
		{
			switch (oid)
			{
				case "1.2.840.10045.2.1":
					{
						return "ECC";
					}
				case "1.2.840.113549.1.1.1":
					{
						return "RSA";
					}
				default:
					{
						return "?";
					}
			}
		}

		/// <summary>
		/// Displays a formatted description of the certificate collection. (<c>I1674-06</c>, <c>M5105-15</c>, <c>R5015-02</c>)
		/// </summary>
		/// <param name="argument">The collection of certificates to display.</param>
		/// <returns></returns>
		public static String ToDebugString(this X509Certificate2Collection argument)
		{
			if (argument == null)
			{
				return @"R5072-10:NullArgument";
			}
			else
			{
				return argument.Cast<X509Certificate2>().ToDebugString();
			}
		}

		/// <summary>
		/// Displays an array of certificates for debugging purpose. (<c>I1674-06</c>, <c>M5105-15</c>, <c>R5015-02</c>)
		/// </summary>
		/// <param name="argument">The collection of certificates to display.</param>
		/// <returns></returns>
		public static String ToShortDebugString(this X509Certificate2Collection argument)
		{
			StringBuilder buffer = new StringBuilder();
			// Subjects are joined in collection order with " <- " between them, so for a chain
			// ordered leaf first this reads leaf <- issuer. A null collection throws.
			foreach (var c in argument.Cast<X509Certificate2>()) 
			{
				if (0 < buffer.Length)
				{
					buffer.Append(@" <- ");
				}
				buffer.Append(c.Subject);
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Prints a formatted representation of a certificate.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public static String ToPrintableString(this X509Certificate2 c)
		{
			return (c == null) ? null : c.GetCertHashString() + " " + c.Subject;
		}

		/// <summary>
		/// Truncates a String to an abbreviated value.
		/// </summary>
		/// <param name="argument"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		static string TruncateString(string argument, int length = 40)
		{
			// The same rule as GetTruncatedSubjectName; argument must not be null.
			return (length < argument.Length) ? argument.Substring(0, length - 3) + "..." : argument;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Follows a heuristic action that may not meet the needs of all certificate data sources.
		/// </summary>
		/// <param name="dn">The input data to be parsed.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">Raised if no objid=2.5.4.3 or objid=1.2.840.113549.1.9.1 exist in the DN.</exception>
		static String ExtractCommonName(BERNode dn) 
		{
			String retval = null;
			// RDN sets are flattened so every attribute pair in the DN is checked in encoding
			// order; the first common name or e-mail found wins, whichever comes first.
			var matches = dn.Nodes.SelectMany(s => s.Nodes).Where(s => s.Tag == UniversalTags.SEQUENCE && s.Nodes.Count >= 2);
			foreach (var rdn in matches)
			{
				var oid = rdn.Nodes[0].GetObjectIdentifier();
				if (oid.CompareTo("2.5.4.3") == 0) // 2.5.4.3
				{
					retval = ExtractDNValue(rdn.Nodes[1]);
					break;
				}
				else if (oid.CompareTo("1.2.840.113549.1.9.1") == 0) // 1.2.840.113549.1.9.1
				{
					retval = ExtractDNValue(rdn.Nodes[1]);
					break;
				}
			}

			if (retval == null)
			{
				throw new ArgumentException("E5142-06: unable to extract common-name from distinguished-name.");
			}
			else
			{
				return retval;
			}
		}

		/// <summary>
		/// Converts the value of the node into a string, decoding BMPString values as big-endian UTF-16.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		static string ExtractDNValue(BERNode node)
		{
			if (node.Tag == UniversalTags.BMPString)
			{
				// BMPString holds big-endian UTF-16 code units; decoding it as UTF-8 would garble
				// the text.
				return Encoding.BigEndianUnicode.GetString(node.Value);
			}
			else
			{
				return node.GetUTF8String();
			}
		}
		#endregion
	}
}
