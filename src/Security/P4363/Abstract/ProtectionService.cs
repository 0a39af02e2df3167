/*
 * Keeps a registry of credentials keyed by identifier and uses it to wrap and unwrap 32-byte AES
 * keys. It also encrypts and decrypts data with those keys. Every identifier is validated and
 * upper-cased before use, and the dictionary is only touched while holding SyncRoot.
 * GenerateKeyCryptogram and OpenKeyCryptogram find the credential registered under an identifier
 * and let it export or import a key. Protect and UnProtect use a frame of a random 16-byte IV
 * followed by AES-CBC ciphertext with PKCS7 padding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Common;
using System.Security.Cryptography;

#nullable enable

namespace Security.P4363.Abstract;

public abstract class ProtectionService : IDatabaseProtectionService
{
	public const int KeyLength = 32;
	public const int BlockSize = 16;

	/// <summary>
	/// Keys are normalized identifiers, trimmed and upper-cased, and every access is guarded by
	/// SyncRoot.
	/// </summary>
	private readonly Dictionary<string, ICredential> _credentials;

	public IEnumerable<ICredential> Credentials => GetCredentials();

	protected object SyncRoot { get; }

	public ProtectionService()
	{
		SyncRoot = new object();
		_credentials = new Dictionary<string, ICredential>();
	}

	protected virtual bool ShowVerbose => ClassTrace.IsTraceEnabled(this.GetType());

	/// <summary>
	/// Submits a log entry only when condition holds, so callers can pass ShowVerbose and pay
	/// nothing while tracing is off.
	/// </summary>
	protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
		if (condition)
			Log.Create(severity)
				.WithHeader("[{0,-30}] {1}", this, message)
				.WithData(data)
				.Submit();
	}

	protected void Trace(bool condition, string message, params object[] data)
	{
		if (condition) Trace(true, LogSeverity.debug, message, data);
	}

	protected void Warning(bool condition, string message, params object[] data)
	{
		if (condition) Trace(true, LogSeverity.warning, message, data);
	}

	public IDatabaseKeyHandle CreateKey()
	{
		IDatabaseKeyHandle result = new KeyObject(CreateRandom(KeyLength));
		Trace(ShowVerbose, $"M4247-12: [{result}] created.");
		return result;
	}

	public IDatabaseKeyHandle LoadKey(byte[] keymaterial)
	{
		// Only exactly 32 bytes are accepted; a 16-byte array, for example, throws.
		if (keymaterial.Length != KeyLength)
			throw new ArgumentException("E4249-13: key length must be " + KeyLength + ".");

		IDatabaseKeyHandle result = new KeyObject(keymaterial);
		Trace(ShowVerbose, $"M4249-12: [{result}] loaded.");
		return result;
	}

	public byte[] GenerateKeyCryptogram(IDatabaseKeyHandle handle, string keyid)
	{
		byte[]? result = null;

		// Validate key-identifier.
		keyid = ValidateKeyIdentifier(keyid);

		// Perform key retrieval in sync block.
		lock (SyncRoot)
		{
			// The credential must be stored under keyid and also pass IsApplicableCredential. If
			// either check fails, result stays null and the method throws below.
			if (_credentials.TryGetValue(keyid, out ICredential? c))
				if (IsApplicableCredential(c, keyid))
				{
					result = c.ExportEncryptionKey(handle);
					Trace(ShowVerbose, $"M4247-14: [{handle}] generate key cryptogram for {keyid.Quote()}:", HexDump.Convert(result, BlockSize));
				}
		}

		if (result == null)
			throw new ArgumentException("E4247-13: key identifier " + keyid.Quote() + " was not supported.");

		return result;
	}

	/// <summary>
	/// Unlike GenerateKeyCryptogram, this returns null instead of throwing when no credential
	/// matches.
	/// </summary>
	public IDatabaseKeyHandle? OpenKeyCryptogram(string keyid, byte[] cryptogram)
	{
		IDatabaseKeyHandle? result = null;

		// Validate key-identifier.
		keyid = ValidateKeyIdentifier(keyid);

		// Perform key retrieval in sync block.
		lock (SyncRoot)
		{
			if (_credentials.TryGetValue(keyid, out ICredential? c))
				if (this.IsApplicableCredential(c, keyid))
				{
					result = c.ImportEncryptionKey(cryptogram);
					Trace(ShowVerbose, $"M4247-14: [{result}] key imported via {keyid.Quote()}.");
				}
		}

		return result;
	}

	public byte[] CreateRandom(int length)
	{
		var result = new byte[length];
		RandomNumberGenerator.Create()
			.GetBytes(result);
		return result;
	}

	public byte[] Protect(IDatabaseKeyHandle handle, byte[] plaintext)
	{
		// Each call draws a fresh IV and writes it in clear ahead of the ciphertext, so UnProtect
		// can read it back.
		byte[] iv = CreateRandom(BlockSize);

		using ICryptoTransform xrm = handle.CreateEncryptor(iv);

		using var ms = new MemoryStream();
		using var csw = new CryptoStream(ms, xrm, CryptoStreamMode.Write);

		ms.Write(iv);
		csw.Write(plaintext);
		// Closing the CryptoStream flushes the final padded block into ms before ToArray. For
		// example, 20 plaintext bytes give 16 IV bytes plus 32 cipher bytes, 48 in all.
		csw.Close();

		Trace(ShowVerbose, $"M4248-08: [{handle}] {plaintext.Length} bytes enciphered.");

		return ms.ToArray();
	}

	public byte[] UnProtect(IDatabaseKeyHandle handle, byte[] ciphertext)
	{
		using var ms = new MemoryStream();
		using var outs = new MemoryStream();

		ms.Write(ciphertext);
		// Rewinds so the IV is read from the start; the CryptoStream then decrypts only the bytes
		// after it.
		ms.Position = 0;
		byte[] iv = ms.ReadBuffer(BlockSize);
		using ICryptoTransform xrm = handle.CreateDecryptor(iv);

		using var csr = new CryptoStream(ms, xrm, CryptoStreamMode.Read);

		csr.CopyTo(outs);
		csr.Close();

		ms.Close();

		byte[] result = outs.ToArray();

		Trace(ShowVerbose, $"M4247-15: [{handle}] {result.Length} bytes deciphered.");

		return result;
	}

	public void AddCredential(ICredential argument)
	{
		var keyid = ValidateKeyIdentifier(argument.KeyIdentifier);

		lock (SyncRoot)
		{
			// A duplicate identifier is ignored without error, so the first credential registered
			// stays in place.
			if (!_credentials.TryGetValue(keyid, out ICredential? _))
			{
				_credentials.Add(keyid, argument);
				Trace(ShowVerbose, $"M4281-03: credential {(keyid)} added [{argument}].");
				// Credentials that support it get a back-reference to this service;
				// RemoveCredential clears it again.
				if (argument is ICredentialToService cts)
					cts.Service = this;
			}
		}
	}

	public void RemoveCredential(ICredential argument)
	{
		var keyid = ValidateKeyIdentifier(argument.KeyIdentifier);

		lock (SyncRoot)
		{
			// Removes whatever credential is stored under the identifier, even if it is a
			// different object from argument.
			if (_credentials.TryGetValue(keyid, out ICredential? cred))
			{
				_credentials.Remove(keyid);
				if (cred is ICredentialToService cts)
					cts.Service = null;
			}
		}
	}

	public ICredential? LookupCredential(string keyid)
	{
		keyid = ValidateKeyIdentifier(keyid);
		ICredential? result;
		lock (SyncRoot) _credentials.TryGetValue(keyid, out result);
		return result;
	}

	private bool IsApplicableCredential(ICredential c, string keyid)
	{
		// The credential's own identifier is normalized the same way so that it compares equal to
		// keyid.
		var k = ValidateKeyIdentifier(c.KeyIdentifier);
		if ("*" == k)
			return true;
		else if (keyid == k)
			return true;
		else
			return false;
	}

	private string ValidateKeyIdentifier(string argument)
	{
		// Null, empty or whitespace-only identifiers are rejected before any decoding is tried.
		if (String.IsNullOrWhiteSpace(argument))
			throw new ArgumentException("E4281-02: key-identifier required.");

		// An identifier passes only when it decodes as Base32 to exactly 20 bytes.
		if (!Common.Base32Encoding.TryGetBytes(argument, out byte[]? bv)
			|| bv == null || 20 != bv.Length)
			throw new ArgumentException("E5258-18: key-identifier malformed.");

		// Normalizing after the check means that valid identifiers differing only in case or
		// surrounding whitespace map to the same dictionary key.
		argument = argument.Trim().ToUpper();
		return argument;
	}

	private IEnumerable<ICredential> GetCredentials()
	{
		// Returns a snapshot array, so callers can enumerate it without holding the lock.
		lock (SyncRoot) return [.. _credentials.Values];
	}

	/// <summary>
	/// Holds raw key material and one AES instance set to CBC with PKCS7; each encryptor or
	/// decryptor is built from this material and the caller's IV.
	/// </summary>
	protected class KeyObject : IDatabaseKeyHandle, IDatabaseKeyHandleExport
	{
		private readonly byte[] _keymaterial;
		private readonly Lazy<string> _checksum;
		private readonly Aes _aes;
		/// <summary>
		/// _seed is shared by all instances and incremented atomically, giving each KeyObject a
		/// distinct number for ToString.
		/// </summary>
		private static int _seed;
		private int _id;

		public string Checksum => _checksum.Value;

		public KeyObject(byte[] keymaterial)
		{
			_id = Interlocked.Increment(ref _seed);
			_keymaterial = keymaterial;
			// The SHA-256 checksum is computed only when first needed, which is usually when the
			// object is printed in a trace.
			_checksum = new Lazy<string>(() =>
				DigestFormatter.To7String(_keymaterial.ToSHA256()));

			_aes = Aes.Create();
			_aes.Mode = CipherMode.CBC;
			_aes.Padding = PaddingMode.PKCS7;
		}

		public override string ToString() =>
			GetType().Name + "(" + _id + ", " + Checksum + ")";

		public ProtectionKeyMaterial GetKeyMaterial()
		{
			return new ProtectionKeyMaterial { EncryptionKey = _keymaterial };
		}

		public ICryptoTransform CreateEncryptor(byte[] iv)
		{
			return _aes.CreateEncryptor(_keymaterial, iv);
		}

		public ICryptoTransform CreateDecryptor(byte[] iv)
		{
			return _aes.CreateDecryptor(_keymaterial, iv);
		}
	}
}
