using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Security.X500;

namespace Security
{
	/// <summary>
	/// Extension class for PKCS#1.
	/// </summary>
	public static class PKCS1
	{
		/// <summary>
		/// Perform a signature using the certificate's private key.
		/// </summary>
		/// <param name="c">The certificate.</param>
		/// <param name="tobesigned">The data that needs to be signed.</param>
		/// <returns>The signature.</returns>
		public static byte[] ComputePKCS1Signature(this X509Certificate2 c, byte[] tobesigned)
		{
			byte[] signature;

			// Only the RSA key algorithm is accepted; any other key type throws.
			var key = global::Serialization.BER.ObjectIdentifier.Parse(c.GetKeyAlgorithm());

			if (key == ObjectIdentifiers.RSA)
			{
				// Throws if the certificate has no private key, since GetRSAPrivateKey then
				// returns null.
				using (var rsa = c.GetRSAPrivateKey())
				{ 
					// SignData hashes the data itself, while the verify method below hashes first
					// and calls VerifyHash; both use SHA-256 with PKCS#1 v1.5 padding, so the two
					// match.
					signature = rsa.SignData(tobesigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else
			{
				throw new NotSupportedException("E4536-31: signature algorithm "+key+" was not supported.");
			}

			return signature;
		}

		/// <summary>
		/// Verify a signature using the certificate's public key.
		/// </summary>
		/// <param name="c">The certificate.</param>
		/// <param name="tobesigned">The data that was signed.</param>
		/// <param name="verifydata">The signature to be verified.</param>
		/// <returns>True if the signature is valid.</returns>
		public static bool VerifyPKCS1Signature(this X509Certificate2 c, byte[] tobesigned, byte[] verifydata)
		{
			bool valid;

			var key = global::Serialization.BER.ObjectIdentifier.Parse(c.GetKeyAlgorithm());

			if(key == ObjectIdentifiers.RSA)
			{
				using (var rsa = c.GetRSAPublicKey())
				{
					valid = rsa.VerifyHash(tobesigned.ToSHA256(), verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else
			{
				throw new NotSupportedException("E4536-32: signature algorithm "+key+" was not supported.");
			}

			return valid;
		}
	}
}
