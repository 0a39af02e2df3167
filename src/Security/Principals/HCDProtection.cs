/*
 * Key-wrapping operations built on two services fetched from the service provider on each call.
 * IKeyStoreEncryption wraps or unwraps a key into an r and c pair, and IKeyStoreSecret creates
 * ephemeral keys and derives labeled values from them. The fixed _key is the recipient when keys
 * are created here and the unwrapping key when decrypting. Signing and verifying throw
 * NotSupportedException.
 */
using System;

namespace Security.Principals
{
	using Cryptogram = Tuple<byte[],byte[]>;
	using Common;
	using Interfaces.KeyStores;

	public class HCDProtection : Security.Interfaces.Principals.IPrincipalEncryption
	{
		private readonly IServiceProvider _sp;
		private readonly Key _key;

		public HCDProtection(IServiceProvider sp, Key key) {
			_sp = sp;
			_key = key;
		}

		public void CreateSymmetricKey(out byte[] r, out byte[] c, out byte[] keycheck) {
			var ks = _sp.GetService<IKeyStoreEncryption>();
			var km = _sp.GetService<IKeyStoreSecret>();

			var q_2 = km.CreateEphemeral();
			ks.EncryptKey(q_2, _key, out r, out c);
			// The check value uses the same label as DecryptEncryptionContextSecret, so whoever
			// unwraps r and c with _key derives the same keycheck again.
			keycheck = km.DeriveSessionKey(q_2, "--check??".ToUTF8());
		}

		public void CreateSignatureKey(out byte[] r, out byte[] c, out byte[] publickey) {
			var ks = _sp.GetService<IKeyStoreEncryption>();
			var km = _sp.GetService<IKeyStoreSecret>();
			var q = km.CreateEphemeral();
			ks.EncryptKey(q, _key, out r, out c);
			publickey = q.RawData;
		}

		public byte[] CreateKeyCryptogram(Key tobencrypted, Key recipient, out byte[] r, out byte[] c) {
			var km = _sp.GetService<IKeyStoreSecret>();
			var ks = _sp.GetService<IKeyStoreEncryption>();
			ks.EncryptKey(tobencrypted, recipient, out r, out c);
			return km.DeriveSessionKey(tobencrypted, "--check??".ToUTF8());
		}

		public Key DecryptEncryptionContextSecret(byte[] r, byte[] c, out byte[] keycheck, out byte[] enckey) {
			var km = _sp.GetService<IKeyStoreSecret>();
			var ks = _sp.GetService<IKeyStoreEncryption>();
			var q_2 = ks.DecryptKey(_key, r, c);
			keycheck = km.DeriveSessionKey(q_2, "--check??".ToUTF8());
			// A different label yields a second value from the same secret, kept separate from
			// keycheck.
			enckey = km.DeriveSessionKey(q_2, "--ecckey".ToUTF8());
			return q_2;
		}

		public void DuplicateSymmetricKey(Key secret, Key recipientkey, out byte[] r, out byte[] c) {
			var km = _sp.GetService<IKeyStoreEncryption>();
			km.EncryptKey(secret, recipientkey, out r, out c);
		}

		public void CalculateSignature(Key secret, Key signer, byte[] m, out byte[] r, out byte[] s) {
			throw new NotSupportedException();
		}

		public bool VerifySignature(Key secret, Key signer, byte[] m, byte[] r, byte[] s) {
			throw new NotSupportedException();
		}


	}
}
