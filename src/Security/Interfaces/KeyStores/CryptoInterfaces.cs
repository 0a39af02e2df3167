/*
 * Cryptographic services offered by key stores; every interface here except IPasswordStore2
 * extends IKeyStoreService. Keys pass as Key handles and wire values as byte arrays, with
 * multi-part results returned through out parameters, e.g. DSASign yields rout and sout while
 * DSAVerify takes rin and sin with the same message and key.
 */
using System;
using Security.Interfaces.Passwords;
using Security.Interfaces.Principals;

namespace Security.Interfaces.KeyStores
{
	using Interfaces;
	using Interfaces.Algorithms;
	using Interfaces.Authorities;
	using Interfaces.Certificates;
	using Interfaces.Passwords;
	using Interfaces.Principals;
	using Size=System.Int32;

	/// <summary>
	/// All four calls share R1, R2, C and data; VerifyChallenge and CreateResponse take s2, and
	/// VerifyResponse takes S2 and S3.
	/// </summary>
	public interface IAP2 : IKeyStoreService
	{
		byte[] CreateChallenge(Key R1, Key C, byte[] data, Key R2);
		bool VerifyChallenge(Key R1, Key R2, Key C, byte[] data, byte[] s2);
		byte[] CreateResponse(Key R1, Key R2, Key C, byte[] data, byte[] s2);
		bool VerifyResponse(Key R1, Key R2, Key C, byte[] data, byte[] S2, byte[] S3);
	}

	public interface IDSASigner : IKeyStoreService
	{
		void DSASign(byte[] m, Key key, out byte[] rout, out byte[] sout);
		bool DSAVerify(byte[] m, Key key, byte[] rin, byte[] sin);
	}

	/// <summary>
	/// BeginCertificate yields gamma as a Key, while LoadCertificate takes gamma as bytes together
	/// with an issuer key and data.
	/// </summary>
	public interface IECIC : IKeyStoreService
	{
		Key LoadCertificate(Key issuer, byte[] gamma, byte[] data);
		void BeginCertificate(Key cckey, out Key gamma, out Key k);
		byte[] IssueCertificate(byte[] data, Key k, Key cakey);
		Key ReceiveCertificate(byte[] data, Key cckey, byte[] s);
		byte[] AcceptCertificate(byte[] data, Key key);
		bool VerifySignature(byte[] data, Key key, byte[] signature);
	}

	public interface IHCDCSPS : IKeyStoreService
	{
		void CalculateSignature(Key secret, Key signer, byte[] m, out byte[] r, out byte[] s);
		bool VerifySignature(Key secret, Key signer, byte[] m, byte[] r, byte[] s);
	}

	/// <summary>
	/// EncryptKey returns the two parts r and c, and DecryptKey needs both of them with a to return
	/// a Key.
	/// </summary>
	public interface IKeyStoreEncryption : IKeyStoreService
	{
		void EncryptKey(Key x, Key a, out byte[] r, out byte[] c);
		Key DecryptKey(Key a, byte[] r, byte[] c);
	}

	/// <summary>
	/// CalculateSecret combines an own key with a peer key; DeriveSessionKey turns a key and tweak
	/// bytes into session key bytes.
	/// </summary>
	public interface IKeyStoreSecret : IKeyStoreService
	{
		Key CreateEphemeral();
		Key CreateStatic(string label);
		Key CalculateSecret(Key self, Key peer);
		byte[] DeriveSessionKey(Key seph, byte[] tweak);
	}

	/// <summary>
	/// VerifyPasswordLogin takes the two-part r and s result, the same shape CreatePasswordVerifier
	/// returns; most calls here take the c and seph keys.
	/// </summary>
	public interface IPasswordStore : IKeyStoreService
	{
		void BeginPasswordActivation(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s);
		Key DecryptPasswordActivation(Key c, Key seph, byte[] c1, byte[] c2);
		void ContinuePasswordActivation(byte[] ph1, Key c, Key seph, string ac, out byte[] r);
		bool VerifyPasswordActivation(Key c, Key key, Key seph, string ac, byte[] ver);
		Key Decrypt(Key key, byte[] c1, byte[] c2);
		void CreatePasswordVerifier(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s);
		bool VerifyPasswordLogin(Key c, Key key, byte[] r, byte[] s);
		Key ComputePasswordVerificationKey(Key c, byte[] ph1);
	}

	/// <summary>
	/// Verification runs in three steps: PW2Verify1 outputs u0net and u1net, PW2Verify2 takes a u1
	/// and outputs rnet and snet, and PW2Verify3 takes u0net, rnet and snet.
	/// </summary>
	public interface IPasswordStore2
	{
		Key PW2ActivationRequest(Key c, Key seph, byte[] v, out byte[] s1);
		Key PW2ActivationApply(Key c, Key seph, byte[] v, byte[] r1, byte[] s1, string label, out Key u0, out byte[] r2net, out byte[] u1, out byte[] s2);
		void PW2SetPasswordRequest(Key c, Key seph, byte[] v, byte[] p, Key r1, byte[] r2net, byte[] u1, byte[] s2net, string ac, out byte[] c3net, out byte[] s3net, out byte[] r3net);
		void PW2SetPasswordApply(Key c, Key aphik, byte[] v, Key u0, string label, string ac, byte[] r3net, byte[] s3net, byte[] c3net);
		void PW2Verify1(string label, out Key u0net, out byte[] u1net);
		void PW2Verify2(Key c, Key seph, byte[] v, byte[] p, byte[] u1, out byte[] rnet, out byte[] snet);
		Key PW2Verify3(Key c, Key seph, byte[] v, Key u0net, byte[] rnet, byte[] snet);
		void PW2ChangePasswordRequest(Key c, Key seph, byte[] v, byte[] p1, Key r1net, byte[] r2net, byte[] u1, byte[] s2net, byte[] p2, out byte[] r3net, out byte[] c3net, out byte[] c4net, out byte[] s3net);
		bool PW2ChangePasswordApply(Key c, Key seph, byte[] v, Key aphik, Key u0net, byte[] c3net, byte[] c4net, byte[] r3net, byte[] s3net);
	}
}
