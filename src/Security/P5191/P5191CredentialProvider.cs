/*
 * Wraps one credential, an X509Certificate2, RSA or ECDsa instance, together with checked
 * attributes, and uses it to sign and verify data. The constructor rejects other credential types.
 * It copies the attributes into a new object after checking that the network name is not blank and
 * that the timestamp is set and marked UTC. GetCertificateData and Export turn the credential into
 * bytes for transfer: raw certificate data for X.509, or a serialized public key for a bare key.
 * ComputeSignature and VerifySignature use RSA with PKCS#1 padding or ECDSA, both over SHA-256,
 * and look inside a certificate for an RSA key first, then for an ECDsa key.
 */
using Common;
using Common.X509;
using Security.P5191.Data;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P5191
{
	internal class P5191CredentialProvider : IP5191Credential
	{
		private P5191CredentialAttributes Attributes { get; }
		private object Credential { get; }
		public bool IsX509 => Credential is X509Certificate2;
		public string NetworkName =>  Attributes.NetworkName; 

		public P5191CredentialProvider(object credential, P5191CredentialAttributes attributes)
		{
			// Credential is checked before the attributes. A null attributes argument fails on
			// member access inside ValidateAttributes.
			Credential = ValidateCredential(credential);
			Attributes = ValidateAttributes(attributes);
		}

		private object ValidateCredential(object credential)
		{
			return credential switch
			{
				X509Certificate2 => credential,
				RSA => credential,
				ECDsa => credential,
				null => throw new ArgumentNullException(nameof(credential)),
				_ => throw new ArgumentException($"E5194-07: credential [{credential}] was not supported.")
			};
		}

		private P5191CredentialAttributes ValidateAttributes(P5191CredentialAttributes argument)
		{
			// A new attributes object is built from the checked values; Verifier is passed through
			// without any check.
			return new P5191CredentialAttributes()
			{
				NetworkName = ValidateNetworkName(argument.NetworkName),
				Timestamp = ValidateTimestamp(argument.Timestamp),
				Verifier = argument.Verifier
			};
		}

		private DateTime ValidateTimestamp(DateTime timestamp)
		{
			// default(DateTime) counts as missing. A Local or Unspecified kind is rejected even
			// when the clock value is correct.
			if (default(DateTime) == timestamp) { throw new ArgumentException("E5196-02: missing timestamp."); }
			if (timestamp.Kind != DateTimeKind.Utc ) { throw new ArgumentException("E5196-04: UTC timestamp required."); }

			return timestamp;
		}

		private string ValidateNetworkName(string argument)
		{
			if (string.IsNullOrWhiteSpace(argument)) { throw new ArgumentException("E5196-01: invalid network-name."); }
			return argument;
		}

		public CertificateData GetCertificateData()
		{
			var rval = new CertificateData();
			rval.NetworkName = NetworkName;
			rval.Timestamp = Attributes.Timestamp;
			rval.Verifier = Attributes.Verifier;

			// Certificate is matched first; RSA and ECDsa both derive from AsymmetricAlgorithm, so
			// one case covers both bare keys.
			switch (Credential)
			{
				case X509Certificate2 x509:
					rval.CertFormat = CertificateFormat.X509;
					rval.CertData = x509.RawData;
					break;
				case AsymmetricAlgorithm aa:
					rval.CertFormat = CertificateFormat.PublicKey;
					rval.CertData = PublicKeySerializer.EncodePublicKey(aa);
					break;
				default:
					throw new NotSupportedException($"E5191-13: credential [{Credential}] was not supported.");
			}

			return rval;
		}

		public X509Certificate2 GetX509Certificate() => Credential as X509Certificate2;

		public P5191CredentialData Export()
		{
			var rval = new P5191CredentialData();
			rval.Attributes = Attributes;

			// Unlike GetCertificateData, this path logs a deprecation warning for bare keys and
			// hands back the stored attributes object itself.
			if (Credential is X509Certificate2 x509)
			{
				rval.Format = P5191CredentialFormat.X509;
				rval.EncodedCredential = x509.RawData;
			}
			else if(Credential is AsymmetricAlgorithm asym)
			{
				Log.Create(LogSeverity.warning).WithHeader($"Q5249-17: DEPRECATED: using non X.509 credential [{asym}]").WithStackTrace().Submit();
				rval.Format = P5191CredentialFormat.PublicKey;
				rval.EncodedCredential = Common.X509.PublicKeySerializer.EncodePublicKey(asym);
			}
			else
			{
				throw new NotSupportedException();
			}

			return rval;
		}

		public byte[] ComputeSignature(byte[] tbs)
		{
			// GetRSAPrivateKey returns null for a non-RSA certificate or one without a private
			// key, so the ECDsa lookup follows. For example, an ECDSA certificate with its private
			// key reaches the inner switch. A certificate with neither key kind throws
			// NotSupportedException.
			return Credential switch
			{
				X509Certificate2 x => x.GetRSAPrivateKey() switch
					{
						RSA rsa => ComputeRsaSignature(tbs, rsa),
						_ => x.GetECDsaPrivateKey() switch
							{
								ECDsa ecdsa => ComputeEccSignature(tbs, ecdsa),
								_ => throw new NotSupportedException()
							}
					},
				RSA rsa => ComputeRsaSignature(tbs, rsa),
				ECDsa ecdsa => ComputeEccSignature(tbs, ecdsa),
				_ => throw new NotSupportedException()
			};
		}

		public bool VerifySignature(byte[] tbs, byte[] signature)
		{
			// Same selection as ComputeSignature but with public keys, so a certificate without a
			// private key can still verify. A mismatching signature returns false rather than
			// throwing.
			return Credential switch
			{
				X509Certificate2 x => x.GetRSAPublicKey() switch
					{
						RSA rsa => VerifyRsaSignature(tbs, signature, rsa),
						_ => x.GetECDsaPublicKey() switch
							{
								ECDsa ecdsa => VerifyEccSignature(tbs, signature, ecdsa),
								_ => throw new NotSupportedException()
							}
					},
				RSA rsa => VerifyRsaSignature(tbs, signature, rsa),
				ECDsa ecdsa => VerifyEccSignature(tbs, signature, ecdsa),
				_ => throw new NotSupportedException($"E5198-22: credential [{Credential}] was not supported.")
			};
		}

		private static byte[] ComputeRsaSignature(byte[] tbs, RSA rsa)
		{
			// Signer and verifier must both use SHA-256 with PKCS#1 v1.5 padding; changing one
			// side alone makes every verification fail.
			return rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		private static byte[] ComputeEccSignature(byte[] tbs, ECDsa ecdsa)
		{
			// The default signature format here is the fixed-length r||s form, not DER, and
			// VerifyEccSignature expects the same form.
			return ecdsa.SignData(tbs, HashAlgorithmName.SHA256);
		}

		private static bool VerifyRsaSignature(byte[] tbs, byte[] signature, RSA rsa)
		{
			return rsa.VerifyData(tbs, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		private static bool VerifyEccSignature(byte[] tbs, byte[] signature, ECDsa ecdsa)
		{
			return ecdsa.VerifyData(tbs, signature, HashAlgorithmName.SHA256);
		}
	}
}
