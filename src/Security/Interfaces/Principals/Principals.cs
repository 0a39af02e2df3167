/*
 * Capability interfaces a principal can offer: loading, installing and validating certificates,
 * creating and duplicating symmetric and signature keys, key cryptograms, granting and revoking
 * name trust on root keys, and DSA signing.
 */
using System;

namespace Security.Interfaces.Principals
{
	public interface IPrincipalCertificates {
		ISecurityPrincipal LoadCertificate(byte[] encoded, object context);
		ISecurityPrincipal InstallCertificate(byte[] cert, Key alpha, byte[] s);
		ICertificate ValidateCertificate(ICertificate c);
	}

	public interface IPrincipalEncryption {
		void CreateSymmetricKey(out byte[] r, out byte[] c, out byte[] keycheck);
		void CreateSignatureKey(out byte[] r, out byte[] c, out byte[] publickey);
		byte[] CreateKeyCryptogram(Key tobencrypted, Key recipient, out byte[] r, out byte[] c);
		Key DecryptEncryptionContextSecret(byte[] r, byte[] c, out byte[] keycheck, out byte[] enckey);
		void DuplicateSymmetricKey(Key secret, Key recipientkey, out byte[] r, out byte[] c);
		/// <summary>
		/// Same shape as IHCDCSPS in the key-store layer: two keys, a secret and a signer, and a
		/// signature split into r and s.
		/// </summary>
		void CalculateSignature(Key secret, Key signer, byte[] m, out byte[] r, out byte[] s);
		bool VerifySignature(Key secret, Key signer, byte[] m, byte[] r, byte[] s);
	}

	public interface IPrincipalNameTrust {
		void GrantNameTrust(Key rootkey);
		void RevokeNameTrust(Key rootkey);
	}

	/// <summary>
	/// Extends ISecurityPrincipal, so a signer also carries KeyID, Name and Certificate.
	/// </summary>
	public interface IPrincipalSigner : ISecurityPrincipal, IServiceProvider {
		byte[] CalculateDSASignature(byte[] m);
		byte[] CalculateDSASignature(byte[] m, Key signer);
		bool VerifyDSASignature(byte[] m, byte[] verifydata);
		bool VerifyDSASignature(byte[] m, Key signer, byte[] verifydata);
	}
}
